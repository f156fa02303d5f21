using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;

namespace Fhir1
{
    /// <summary>
    /// The clinical system records a blood pressure as a systolic and a diastolic reading; DSTU1 shows it
    /// as a blood pressure observation whose related items are those two readings. A link collects the
    /// entries offered to it and hands back the whole set once complete; what never completes is an orphan.
    /// </summary>
    public abstract class BloodPressureLink : BloodPressureBase
    {
        public const string ObservationGroupExtension = "http://fhir.mireto.com/observationGroup";
        internal const string ReadingTerm = "O/E - blood pressure reading";

        protected readonly List<ResourceEntry> Pending = new List<ResourceEntry>();

        /// <summary>
        /// A systolic or diastolic reading, or a blood pressure observation that links readings.
        /// </summary>
        public static bool IsBloodPressure(ResourceEntry entry)
        {
            var observation = entry?.Resource as Observation;
            if (observation == null) return false;
            return IsSystolic(observation.Name) || IsDiastolic(observation.Name)
                   || (IsReading(observation.Name) && observation.Related?.Count > 0);
        }

        /// <summary>
        /// The linked entries once the set the entry belongs to is complete, otherwise null.
        /// </summary>
        public abstract ResourceEntry[] TryToLinkWith(ResourceEntry entry);

        /// <summary>
        /// The entries never linked, in the order they came; the link is empty afterwards.
        /// </summary>
        public ResourceEntry[] GetOrphans()
        {
            var orphans = Pending.ToArray();
            Pending.Clear();
            return orphans;
        }

        internal static bool IsSystolic(CodeableConcept concept)
        {
            return HasCode(concept, SnomedSystolicCodes.Concat(new[] { ReadCodeSystolic, Ctv3CodeSystolic }));
        }

        internal static bool IsDiastolic(CodeableConcept concept)
        {
            return HasCode(concept, SnomedDiastolicCodes.Concat(new[] { ReadCodeDiastolic, Ctv3CodeDiastolic }));
        }

        internal static bool IsReading(CodeableConcept concept)
        {
            return HasCode(concept, new[] { ReadCodeBpReading, Ctv3CodeBpReading, SnomedCodeBpReading });
        }

        /// <summary>
        /// Read codes match with or without their trailing dots ("246A" and "246A.").
        /// </summary>
        private static bool HasCode(CodeableConcept concept, IEnumerable<string> codes)
        {
            var wanted = new HashSet<string>(codes.Select(CodeScheme.EmisCodeToReadCode));
            return concept?.Coding != null && concept.Coding.Any(c => c?.Code != null && wanted.Contains(CodeScheme.EmisCodeToReadCode(c.Code)));
        }

        internal static string GroupId(IExtendable observation)
        {
            var group = (FhirUtils.GetExtension(observation, ObservationGroupExtension) as FhirString)?.Value;
            return string.IsNullOrEmpty(group) ? null : group;
        }

        internal static CodeableConcept ReadingConcept()
        {
            var concept = FhirUtils.CreateCodeableConcept("READ2", ReadCodeBpReading, ReadingTerm, "SNOMED", SnomedCodeBpReading, ReadingTerm, System.UriKind.Relative);
            FhirUtils.AddGenericFhirCoding(concept, "READ2", CodeScheme.EmisCodeToReadCode(ReadCodeBpReading), ReadingTerm);
            FhirUtils.AddGenericFhirCoding(concept, "SNOMED", SnomedCodeBpReading, ReadingTerm);
            return concept;
        }
    }

    /// <summary>
    /// Links the readings the clinical system groups by id: a systolic and a diastolic observation of one
    /// group become a blood pressure observation related to both, followed by the two readings.
    /// </summary>
    public class BloodPressureLinkByGroup : BloodPressureLink
    {
        public override ResourceEntry[] TryToLinkWith(ResourceEntry entry)
        {
            if (entry == null) return null;

            var observation = entry.Resource as Observation;
            var group = GroupId(observation);
            var isSystolic = IsSystolic(observation?.Name);
            if (group == null || !(isSystolic || IsDiastolic(observation.Name))) return new[] { entry };

            var partner = Pending.FirstOrDefault(p => GroupId(p.Resource) == group && IsSystolic(((Observation)p.Resource).Name) != isSystolic);
            if (partner == null)
            {
                Pending.Add(entry);
                return null;
            }

            Pending.Remove(partner);
            var systolic = isSystolic ? entry : partner;
            var diastolic = isSystolic ? partner : entry;
            return new[] { Reading((Observation)systolic.Resource, (Observation)diastolic.Resource).CreateResourceEntry(), systolic, diastolic };
        }

        private static Observation Reading(Observation systolic, Observation diastolic)
        {
            return new Observation
            {
                Id = $"bp-{systolic.Id}",
                Name = ReadingConcept(),
                Issued = systolic.Issued,
                Subject = systolic.Subject,
                Status = systolic.Status,
                Reliability = systolic.Reliability,
                Performer = systolic.Performer,
                Extension = systolic.Extension.ToList(),
                Related = new[] { systolic, diastolic }
                    .Select(o => new Observation.ObservationRelatedComponent
                    {
                        Target = FhirUtils.CreateNameValueResourceReference("Observation", o.Id)
                    })
                    .ToList()
            };
        }
    }

    /// <summary>
    /// Links posted readings to the blood pressure observation that names them as related: the set is
    /// complete when the parent and every reading it relates to have come, in any order.
    /// </summary>
    public class BloodPressureLinkByParent : BloodPressureLink
    {
        public override ResourceEntry[] TryToLinkWith(ResourceEntry entry)
        {
            if (entry == null) return null;

            Pending.Add(entry);
            foreach (var parent in Pending.Where(e => (e.Resource as Observation)?.Related?.Count > 0).ToList())
            {
                var readings = ((Observation)parent.Resource).Related
                    .Select(r => Pending.FirstOrDefault(e => e != parent && EntryId(e) == FhirUtils.ReferenceId(r.Target)))
                    .ToList();
                if (readings.Contains(null)) continue;

                Pending.Remove(parent);
                readings.ForEach(r => Pending.Remove(r));
                return new[] { parent }.Concat(readings).ToArray();
            }
            return null;
        }

        private static string EntryId(ResourceEntry entry)
        {
            return entry.Resource?.Id ?? FhirUtils.ReferenceId((string)entry.Id);
        }
    }
}
