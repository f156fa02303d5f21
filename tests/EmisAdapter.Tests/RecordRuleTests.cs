/*
 * Tests record rules on a medical record built from a sample XML file. They cover dropping an
 * issue that repeats an acute medication, renumbering users who share a DBID, moving pathology
 * comments onto a matching event, and building display names for appointment sessions. Each test
 * loads a new record, so changes made in one test do not reach another.
 */
using System.Linq;
using Common;
using Xunit;

namespace EmisAdapter.Tests
{
    public class RecordRuleTests
    {
        /// <summary>
        /// Each call deserialises the file again, so every caller gets its own copy to change.
        /// </summary>
        private static MedicalRecordType Record() => Utils.DeserialiseXml<MedicalRecordType>(ConverterTests.Data("MedicalRecord.xml"));

        [Fact]
        public void AnIssueIsDroppedOnlyWhenItRepeatsAnAcuteMedicationOnItsDateAndDrug()
        {
            var record = Record();
            var medication = record.MedicationList.Single();
            var issue = record.IssueList.Single();

            // With the medication as loaded, the issue is kept.
            record.RemoveDuplicateAcuteIssues();
            Assert.Single(record.IssueList);

            medication.PrescriptionType = MedicationTypePrescriptionType.ACUTE;
            // The medication is now ACUTE, but a different date still keeps the issue.
            issue.AssignedDate = "11/12/2026";
            record.RemoveDuplicateAcuteIssues();
            Assert.Single(record.IssueList);

            // The date now matches, but a different drug term still keeps the issue.
            issue.AssignedDate = medication.AssignedDate;
            ((IntegerCodeType)issue.Drug.Item).Term = "Other drug";
            record.RemoveDuplicateAcuteIssues();
            Assert.Single(record.IssueList);

            ((IntegerCodeType)issue.Drug.Item).Term = "Salbutamol inhaler";
            // Type, date and drug term all match, so the issue is removed.
            record.RemoveDuplicateAcuteIssues();
            Assert.Empty(record.IssueList);
        }

        [Fact]
        public void DuplicateUsersGetNumberedIdsAndTheirReferencesFollowByGuid()
        {
            var record = Record();
            // This person shares DBID 101 with an existing user but has another GUID.
            record.PeopleList.Add(new PersonType { DBID = "101", GUID = "{U9}", LastName = "Locum" });
            var problemAuthor = record.EventList[0].AuthorID;
            problemAuthor.GUID = "{U9}";
            var prescriber = record.MedicationList[0].AuthorisedUserID;
            prescriber.GUID = "{U1}";

            // Users sharing 101 become 101-1 and 101-2 in list order, while unique ids stay as
            // they were. References are matched by GUID, so {U9} resolves to 101-2.
            record.FixDuplicateUsers();

            Assert.Equal(new[] { "101-1", "102", "103", "101-2" }, record.PeopleList.Select(p => p.DBID));
            Assert.Equal("101-2", problemAuthor.DBID);
            Assert.Equal("101-1", prescriber.DBID);
            Assert.Equal("101-1", record.Registration.UsualGpID.DBID);
            Assert.Equal("102", record.EventList[1].AuthorID.DBID);
        }

        [Fact]
        public void AnEventThatRepeatsAPathologyInvestigationTakesItsCommentsAndDstu1DropsTheInvestigation()
        {
            var record = Record();
            var investigations = record.EDIPathologyReportList[0].SpecimenList[0].EDIInvestigationList;
            var matched = new EventType { GUID = "{N1}" };
            record.EventList.Add(matched);

            // Passing true keeps the investigation but joins its comments with a newline into the
            // matching event's text.
            record.CheckDuplicatePathologyEvents(true);
            Assert.Single(investigations);
            Assert.Equal("Normal\nRepeat in 3 months", matched.DescriptiveText);

            record.CheckDuplicatePathologyEvents(false);
            // Passing false removes the investigation.
            Assert.Empty(investigations);
        }

        [Fact]
        public void ScheduleCacheNamesEachSessionAfterItsHolderAndSite()
        {
            var cache = ScheduleParams.MakeCache(ConverterTests.Sessions.Replace("</AppointmentSessionList>",
                "<AppointmentSession><DBID>502</DBID><Name>Nurse</Name><Date>16/01/2027</Date></AppointmentSession>"
                + "<AppointmentSession><DBID>503</DBID><Name>Clinic</Name><Date>16/01/2027</Date><HolderList/></AppointmentSession></AppointmentSessionList>"));

            Assert.Equal("Morning with Dr Jane Carter at Main Surgery", cache["501"].Display);
            // With no holder or site, the fixed words stay and the names are blank.
            Assert.Equal("Nurse with  at ", cache["502"].Display);
            Assert.Equal("Clinic with    at ", cache["503"].Display);
            // Called after MakeCache, GetItem returns the date of session 501.
            Assert.Equal("15/01/2027", ScheduleParams.GetItem("501").DateStr);
            var unknown = ScheduleParams.GetItem("999");
            Assert.Equal("999", unknown.Id);
            // An unknown id still yields an item with that id but no display text.
            Assert.Null(unknown.Display);
        }
    }
}
