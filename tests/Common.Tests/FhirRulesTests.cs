using System.Collections.Generic;
using System.Linq;
using Fhir1;
using Fhir3;
using Hl7.Fhir.Model;
using Xunit;

namespace Common.Tests
{
    public class BloodPressureTests
    {
        private static Observation Reading(string id, string code, string group, string codeName = "Name")
        {
            var observation = new Observation { Id = id };
            var concept = new CodeableConcept { Coding = new List<Coding> { new Coding { System = "READ2", Code = code } } };
            if (codeName == "Name") observation.Name = concept; else observation.Code = concept;
            if (group != null) observation.AddExtension("http://fhir.mireto.com/observationGroup", new FhirString(group));
            return observation;
        }

        [Fact]
        public void Dstu1ReadingsOfOneGroupBecomeABloodPressureRelatedToBoth()
        {
            var link = new BloodPressureLinkByGroup();
            var systolic = new ResourceEntry { Resource = Reading("s1", "2469", "1") };
            var diastolic = new ResourceEntry { Resource = Reading("d1", "246A.", "1") };
            var lonely = new ResourceEntry { Resource = Reading("s2", "2469.", "2") };

            Assert.True(BloodPressureLink.IsBloodPressure(systolic));
            Assert.Null(link.TryToLinkWith(systolic));
            Assert.Null(link.TryToLinkWith(lonely));
            var linked = link.TryToLinkWith(diastolic);

            Assert.Equal(3, linked.Length);
            var bloodPressure = (Observation)((ResourceEntry)linked[0]).Resource;
            Assert.Equal(new[] { "Observation/s1", "Observation/d1" }, bloodPressure.Related.Select(r => r.Target.Reference));
            Assert.Same(systolic, linked[1]);
            Assert.Equal(new[] { lonely }, link.GetOrphans());
            Assert.Empty(link.GetOrphans());
        }

        [Fact]
        public void Stu3ReadingsOfOneGroupBecomeOneObservationWithTwoComponents()
        {
            var link = new BloodPressureLinkByGroup3();
            var ungrouped = Reading("s0", "2469.", null, "Code");
            Assert.False(BloodPressureLink3.IsBloodPressure(ungrouped));
            Assert.Same(ungrouped, link.TryToLinkWith(ungrouped));

            Assert.Null(link.TryToLinkWith(Reading("d1", "246A.", "7", "Code")));
            var bloodPressure = (Observation)link.TryToLinkWith(Reading("s1", "2469.", "7", "Code"));

            Assert.Equal("bp-s1", bloodPressure.Id);
            Assert.Equal(new[] { "2469.", "246A." }, bloodPressure.Component.Select(c => c.Code.Coding[0].Code));
            Assert.True(BloodPressureLink3.IsBloodPressure(bloodPressure));
            Assert.Empty(link.GetOrphans());
        }
    }

    public class PrecisTests
    {
        [Fact]
        public void Stu3KeepsEntriesWithAResourceOrOfTheRequestedMethod()
        {
            Bundle Posted() => new Bundle
            {
                Entry = new List<Bundle.EntryComponent>
                {
                    new Bundle.EntryComponent { Resource = new Condition(), Request = new Bundle.RequestComponent { Method = Bundle.HTTPVerb.PUT } },
                    new Bundle.EntryComponent { Resource = new Observation(), Request = new Bundle.RequestComponent { Method = Bundle.HTTPVerb.POST } },
                    new Bundle.EntryComponent()
                }
            };

            Assert.Equal(2, Fhir3Precis.ApplyOperation(Posted(), null).Entry.Count);
            Assert.IsType<Condition>(Fhir3Precis.ApplyOperation(Posted(), "PUT").Entry.Single().Resource);
        }

        [Fact]
        public void Dstu1KeepsResourceEntries()
        {
            const string json = "{\"resourceType\":\"Bundle\",\"entry\":[{\"id\":\"Condition/1\",\"content\":{\"resourceType\":\"Condition\",\"id\":\"1\"}},{\"id\":\"x\"}]}";
            Assert.Single(Fhir1Precis.ApplyOperation(json, null).Entries);
            Assert.IsType<Condition>(((ResourceEntry)Fhir1Precis.ApplyOperation(json, "PUT").Entries[0]).Resource);
        }
    }
}
