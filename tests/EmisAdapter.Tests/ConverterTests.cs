/*
 * Checks the two converters between the Emis medical record XML and FHIR JSON bundles.
 * EmisJsonConverter1 works in the DSTU1 form, whose entries hold content; EmisJsonConverter3 works
 * in the STU3 form, whose entries hold a resource. The From tests read sample files from the Data
 * folder and compare resource types and ids. The To tests build small bundles, file them as a
 * fixed clinician and read the resulting XML back through Value, with FiledElements holding the
 * checks both consultation tests share. The assembly attribute makes every test here run one at a
 * time, which EndToEndTests needs because it sets EM_PACC_DATA and StringCache for the whole
 * process.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Common;
using EmisAdapter.EmisFhir1;
using EmisAdapter.EmisFhir3;
using Hl7.Fhir.Model;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmisAdapter.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// Every element the helpers look up in filed XML is read in this namespace.
        /// </summary>
        private static readonly XNamespace Emis = "http://www.e-mis.com/emisopen/MedicalRecord";
        /// <summary>
        /// Its Id, Guid and organisation name reappear in filed XML as UserID/RefID, AuthorID/GUID
        /// and LocationName.
        /// </summary>
        private static readonly User Clinician = new User { Id = "101", Guid = "{U1}", Organisation = new OrgLocation { Identifier = "1", Name = "Main Surgery" } };

        internal static string Data(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name));

        /// <summary>
        /// Missing properties index to null, so the same helper reads DSTU1 content and STU3
        /// resource entries.
        /// </summary>
        private static JToken[] Resources(string json) => JObject.Parse(json)["entry"].Select(e => e["content"] ?? e["resource"]).ToArray();

        private static JToken Find(JToken[] resources, string id) => resources.Single(r => (string)r["id"] == id);

        /// <summary>
        /// Distinct and sorted, so the expected type lists are in alphabetical order rather than
        /// bundle order.
        /// </summary>
        private static string Types(JToken[] resources) => string.Join(" ", resources.Select(r => (string)r["resourceType"]).Distinct().OrderBy(t => t));

        private static string Ids(JToken[] resources, string type) => string.Join(" ", resources.Where(r => (string)r["resourceType"] == type).Select(r => r["id"]));

        /// <summary>
        /// Walks one child element per path segment; the null-conditional step and the string
        /// conversion of a null element make a missing step give null instead of throwing.
        /// </summary>
        private static string Value(XElement element, string path) => (string)path.Split('/').Aggregate(element, (e, name) => e?.Element(Emis + name));

        [Fact]
        public void Fhir1MedicalRecordBecomesABundleWithLinkedBloodPressure()
        {
            // The session supplies the organisation and collects the practitioners met in the
            // record, which GetPractitioner reads afterwards.
            var session = new ClinicalSystemSession { ThisOrganisationAsFhir = new Organization { Id = "7" } };
            var resources = Resources(new EmisJsonConverter1().FromMedicalRecord(Data("MedicalRecord.xml"), session));

            Assert.Equal("AllergyIntolerance Condition DocumentReference Encounter Location Medication MedicationPrescription Observation Organization Patient Practitioner", Types(resources));
            var patient = Find(resources, "42");
            Assert.Equal("Smith John Paul 9434765919", string.Join(" ", patient["name"][0]["family"].Concat(patient["name"][0]["given"]).Append(patient["identifier"][0]["value"])));
            // In DSTU1 the blood pressure is a separate bp-S1 observation whose related targets
            // point at the two reading observations S1 and D1.
            Assert.Equal("Observation/S1 Observation/D1", string.Join(" ", Find(resources, "bp-S1")["related"].Select(r => r["target"]["reference"])));
            Assert.Equal("E1 bp-S1 S1 D1 V1 N1 T1 S2", Ids(resources, "Observation"));
            // Each prescription refers to a generated Medication named med- plus its id, with
            // status active for M1 and completed for I1.
            Assert.Equal("Medication/med-M1:active Medication/med-I1:completed", string.Join(" ", new[] { "M1", "I1" }.Select(id => $"{Find(resources, id)["medication"]["reference"]}:{Find(resources, id)["status"]}")));
            Assert.Equal("med-M1 med-I1", Ids(resources, "Medication"));
            Assert.Equal("101 102", Ids(resources, "Practitioner"));
            Assert.Equal("Patel", session.GetPractitioner("102").Surname);
        }

        [Fact]
        public void Fhir3MedicalRecordBecomesABundleWithOneBloodPressureOfTwoComponents()
        {
            var session = new ClinicalSystemSession { ThisOrganisationAsFhir = new Organization { Id = "7" } };
            var resources = Resources(new EmisJsonConverter3().FromMedicalRecord(Data("MedicalRecord.xml"), session));

            Assert.Equal("AllergyIntolerance Condition DiagnosticReport DocumentReference Encounter Location MedicationRequest Observation Organization Patient Practitioner", Types(resources));
            var patient = Find(resources, "42");
            Assert.Equal("Smith 9434765919", $"{patient["name"][0]["family"]} {patient["identifier"][0]["value"]}");
            // In STU3 the readings S1 and D1 are no longer separate observations. N1 and T1 also
            // leave the list and appear instead as the contained results #N1 and #T1 of report R1.
            Assert.Equal("E1 bp-S1 V1 S2", Ids(resources, "Observation"));
            // The :0 format prints each JValue number with no decimals, so a value such as 132.0
            // prints as 132.
            Assert.Equal("2469.:132 246A.:84", string.Join(" ", Find(resources, "bp-S1")["component"].Select(c => $"{c["code"]["coding"][0]["code"]}:{c["valueQuantity"]["value"]:0}")));
            // The two prescriptions are told apart by intent, plan and instance-order, rather than
            // by status.
            Assert.Equal("plan instance-order", $"{Find(resources, "M1")["intent"]} {Find(resources, "I1")["intent"]}");
            Assert.Equal("#N1 #T1", string.Join(" ", Find(resources, "R1")["result"].Select(r => r["reference"])));
            Assert.Equal("101 102", Ids(resources, "Practitioner"));

            // Round trip: the converted STU3 Encounter and AllergyIntolerance are wrapped as
            // resource entries in a new bundle and filed back through ToMedicalRecord.
            var entries = resources.Where(r => (string)r["resourceType"] is "Encounter" or "AllergyIntolerance").Select(r => $"{{\"resource\":{r}}}");
            var filed = new EmisJsonConverter3().ToMedicalRecord(Clinician, $"{{\"resourceType\":\"Bundle\",\"entry\":[{string.Join(",", entries)}]}}", null);
            Assert.Equal("1", Value(XElement.Parse(filed).Descendants(Emis + "Allergy").Single(), "AllergyType"));
        }

        [Fact]
        public void MatchedPatientsAreKeptOnlyWhenTheirNhsNumberIsTheOneSearchedFor()
        {
            var xml = Data("PatientMatches.xml");

            // Without a number every matched patient is kept; with one, only the patient carrying
            // that number remains, in either version.
            Assert.Equal("42 43", string.Join(" ", Resources(new EmisJsonConverter1().FromMatchedPatients(xml, null)).Select(r => r["id"])));
            var match1 = Resources(new EmisJsonConverter1().FromMatchedPatients(xml, "9434765919")).Single();
            var match3 = Resources(new EmisJsonConverter3().FromMatchedPatients(xml, "9434765919")).Single();
            Assert.Equal("42 1970-02-01", $"{match1["id"]} {match1["birthDate"]}");
            Assert.Equal("42 Smith 9434765919", $"{match3["id"]} {match3["name"][0]["family"]} {match3["identifier"][0]["value"]}");
        }

        /// <summary>
        /// The filed record's consultation and its elements: a cough, then the two readings of one blood pressure.
        /// </summary>
        private static XElement[] FiledElements(string xml, string date, string datePart)
        {
            var record = XElement.Parse(xml);
            var consultation = record.Descendants(Emis + "Consultation").Single();
            Assert.Equal("42", (string)record.Attribute("PatientID"));
            // Both forms give one consultation for patient 42, dated from the Encounter period and
            // signed with the Clinician's Id.
            Assert.Equal((date, datePart, "101"), (Value(consultation, "AssignedDate"), Value(consultation, "DatePart"), Value(consultation, "UserID/RefID")));
            Assert.Equal("Main Surgery", Value(record, "LocationList/Location/LocationName"));
            var elements = consultation.Descendants(Emis + "ConsultationElement").ToArray();
            // The first three elements are the cough code with no group or value, then the two
            // readings sharing group 1 with their values. Codes lose their trailing dots, so 171..
            // is filed as 171.
            Assert.Equal("171:: 2469:1:130 246A:1:80", string.Join(" ", elements.Take(3).Select(e => $"{Value(e, "Event/Code/Value")}:{Value(e, "Event/GroupID")}:{Value(e, "Event/NumericValue/Value")}")));
            // Every element must carry its own RefID.
            Assert.Equal(elements.Length, elements.Select(e => Value(e, "RefID")).Distinct().Count());
            return elements;
        }

        [Fact]
        public void Fhir1ConsultationBundleIsFiledAsOneConsultation()
        {
            const string bundle = """
                {"resourceType":"Bundle","entry":[
                {"content":{"resourceType":"Encounter","subject":{"reference":"Patient/42"},"period":{"start":"2026-12-10T09:00:00","end":"2026-12-10T09:20:00"}}},
                {"content":{"resourceType":"Observation","name":{"coding":[{"system":"READ2","code":"171..","display":"Cough"}]}}},
                {"content":{"resourceType":"Observation","name":{"coding":[{"system":"READ2","code":"246"}]},"related":[{"target":{"reference":"Observation/s1"}},{"target":{"reference":"Observation/d1"}}]}},
                {"content":{"resourceType":"Observation","id":"s1","name":{"coding":[{"system":"READ2","code":"2469."}]},"valueQuantity":{"value":130}}},
                {"content":{"resourceType":"Observation","id":"d1","name":{"coding":[{"system":"READ2","code":"246A."}]},"valueQuantity":{"value":80}}},
                {"content":{"resourceType":"MedicationPrescription","medication":{"reference":"Medication/m1"},"dispense":{"quantity":{"value":28,"units":"tablet"}}}},
                {"content":{"resourceType":"Medication","id":"m1","code":{"coding":[{"system":"SNOMED","code":"318135008"}]}}}]}
                """;

            // This Encounter has an end time, so the consultation date carries that end time and a
            // DatePart is filed. The STU3 test below has only a start date and passes no DatePart.
            var elements = FiledElements(new EmisJsonConverter1().ToMedicalRecord(Clinician, bundle, null), "10/12/2026 09:20:00", "4");

            Assert.Equal(("Cough", "10/12/2026"), (Value(elements[0], "Event/DisplayTerm"), Value(elements[0], "Event/AssignedDate")));
            // The medication is the fourth element; its preparation is the SNOMED code, and the
            // quantity joins dispense value and units, so 28 and tablet give 28 tablet.
            Assert.Equal(("318135008", "28 tablet"), (Value(elements[3], "Medication/Drug/Preparation/Value"), Value(elements[3], "Medication/QuantityRepresentation")));
            // A medication coded in a system other than SNOMED is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new EmisJsonConverter1().ToMedicalRecord(Clinician, bundle.Replace("\"SNOMED\"", "\"EMIS\""), null));
        }

        [Fact]
        public void Fhir3ConsultationBundleIsFiledAsOneConsultation()
        {
            const string bundle = """
                {"resourceType":"Bundle","entry":[
                {"resource":{"resourceType":"Encounter","subject":{"reference":"Patient/42"},"period":{"start":"2026-12-10"}}},
                {"resource":{"resourceType":"Observation","code":{"coding":[{"system":"READ2","code":"171.."}]}}},
                {"resource":{"resourceType":"Observation","code":{"coding":[{"system":"READ2","code":"246.."}]},"component":[
                  {"code":{"coding":[{"system":"READ2","code":"2469."}]},"valueQuantity":{"value":130}},{"code":{"coding":[{"system":"READ2","code":"246A."}]},"valueQuantity":{"value":80}}]}},
                {"resource":{"resourceType":"MedicationRequest","intent":"order","authoredOn":"2026-12-09","medicationReference":{"reference":"#m"},
                  "contained":[{"resourceType":"Medication","id":"m","code":{"coding":[{"system":"http://snomed.info/sct","code":"318135008","display":"Amlodipine"}]}}]}}]}
                """;
            // Unlike the other filing tests, this converter has an adapter attached, built from a
            // connection string with PreferredCoding; the test expects a location type RefID in
            // the filed XML.
            var converter = new EmisJsonConverter3 { ClinicalSystemAdapter = new EmisWebAdapter(null, "FhirVersion=3;PreferredCoding=SNOMED") };

            var xml = converter.ToMedicalRecord(Clinician, bundle, null);

            var elements = FiledElements(xml, "10/12/2026", null);
            // The medication date comes from authoredOn, and its term comes from the display of
            // the contained Medication that the #m reference names.
            Assert.Equal(("09/12/2026", "Amlodipine"), (Value(elements[3], "Medication/AssignedDate"), Value(elements[3], "Medication/Drug/Preparation/Term")));
            Assert.Equal("1672871000006114", Value(XElement.Parse(xml), "LocationTypeList/LocationType/RefID"));
            // Changing the medication coding system away from the SNOMED system URI is refused
            // here too.
            Assert.Throws<ArgumentException>(() => converter.ToMedicalRecord(Clinician, bundle.Replace("http://snomed.info/sct", "EMIS"), null));
        }

        [Fact]
        public void SingleConditionIsFiledAsAConsultationOfOneEvent()
        {
            // Shared JSON fragment; a raw string literal keeps its quotes unescaped.
            const string code = """ "code":{"coding":[{"system":"READ2","code":"H33..","display":"Asthma"}]},"subject":{"reference":"Patient/42"}""";
            // With $$$ only triple braces interpolate, so the JSON's own single and double braces
            // stay literal.
            var xml1 = new EmisJsonConverter1().ToMedicalRecord(Clinician, $$$"""{"resourceType":"Bundle","entry":[{"content":{"resourceType":"Condition",{{{code}}},"dateAsserted":"2026-12-08","notes":"Wheeze"}}]}""", null);
            var xml3 = new EmisJsonConverter3().ToMedicalRecord(Clinician, $$$"""{"resourceType":"Bundle","entry":[{"resource":{"resourceType":"Condition",{{{code}}},"assertedDate":"2026-12-08","note":[{"text":"Wheeze"}]}}]}""", null);

            foreach (var record in new[] { XElement.Parse(xml1), XElement.Parse(xml3) })
            {
                Assert.Equal(("42", "08/12/2026"), ((string)record.Attribute("PatientID"), Value(record, "ConsultationList/Consultation/AssignedDate")));
                var element = record.Descendants(Emis + "ConsultationElement").Single();
                // The Code value drops the trailing dots while TermID keeps the full code; the
                // author GUID is the Clinician's Guid.
                Assert.Equal(("H33", "H33..", "Asthma", "{U1}"), (Value(element, "Event/Code/Value"), Value(element, "Event/TermID/Value"), Value(element, "Event/DisplayTerm"), Value(element, "Event/AuthorID/GUID")));
                // Trimmed before comparison, so whitespace around the filed text does not matter.
                Assert.Equal("Wheeze", Value(element, "Event/DescriptiveText").Trim());
            }
        }

        internal const string Sessions = "<AppointmentSessionList><AppointmentSession><DBID>501</DBID><Name>Morning</Name><Date>15/01/2027</Date><StartTime>09:00</StartTime>"
            + "<EndTime>09:30</EndTime><Site><Name>Main Surgery</Name></Site><HolderList><Holder><Title>Dr</Title><FirstNames>Jane</FirstNames><LastName>Carter</LastName>"
            + "</Holder></HolderList></AppointmentSession></AppointmentSessionList>";
    }
}
