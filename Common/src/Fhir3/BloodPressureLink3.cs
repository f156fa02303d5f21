using System.Collections.Generic;
using System.Linq;
using Common;
using Fhir1;
using Hl7.Fhir.Model;

namespace Fhir3
{
    /// <summary>
    /// STU3 shows a blood pressure as one observation with a systolic and a diastolic component, where
    /// the clinical system records two readings of one group.
    /// </summary>
    public abstract class BloodPressureLink3 : BloodPressureBase
    {
        protected readonly List<Observation> Pending = new List<Observation>();

        /// <summary>
        /// A grouped systolic or diastolic reading, or an observation with such components. A reading
        /// outside a group is not one, so it is taken as it stands.
        /// </summary>
        public static bool IsBloodPressure(DomainResource resource)
        {
            var observation = resource as Observation;
            if (observation == null) return false;
            return (IsSystolicOrDiastolic(observation.Code) && BloodPressureLink.GroupId(observation) != null)
                   || observation.Component.Any(c => IsSystolicOrDiastolic(c?.Code));
        }

        /// <summary>
        /// The resource to add once it can stand: the blood pressure when the reading completes one,
        /// the resource itself when it does not link, otherwise null while the reading waits.
        /// </summary>
        public abstract DomainResource TryToLinkWith(DomainResource resource);

        /// <summary>
        /// The readings never linked, in the order they came; the link is empty afterwards.
        /// </summary>
        public DomainResource[] GetOrphans()
        {
            var orphans = Pending.Cast<DomainResource>().ToArray();
            Pending.Clear();
            return orphans;
        }

        internal static bool IsSystolicOrDiastolic(CodeableConcept code)
        {
            return BloodPressureLink.IsSystolic(code) || BloodPressureLink.IsDiastolic(code);
        }
    }

    public class BloodPressureLinkByGroup3 : BloodPressureLink3
    {
        public override DomainResource TryToLinkWith(DomainResource resource)
        {
            var observation = resource as Observation;
            var group = BloodPressureLink.GroupId(observation);
            if (group == null || !IsSystolicOrDiastolic(observation.Code)) return resource;

            var isSystolic = BloodPressureLink.IsSystolic(observation.Code);
            var partner = Pending.FirstOrDefault(p => BloodPressureLink.GroupId(p) == group && BloodPressureLink.IsSystolic(p.Code) != isSystolic);
            if (partner == null)
            {
                Pending.Add(observation);
                return null;
            }

            Pending.Remove(partner);
            return isSystolic ? BloodPressure(observation, partner) : BloodPressure(partner, observation);
        }

        /// <summary>
        /// The systolic reading gives the blood pressure its subject, dates, performer and extensions.
        /// </summary>
        private static Observation BloodPressure(Observation systolic, Observation diastolic)
        {
            var comments = new[] { systolic.Comment, diastolic.Comment }.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
            return new Observation
            {
                Meta = systolic.Meta,
                Id = $"bp-{systolic.Id}",
                Status = systolic.Status,
                Code = FhirUtils3.CreateCodeableConcept("READ2", CodeScheme.EmisCodeToReadCode(ReadCodeBpReading), BloodPressureLink.ReadingTerm,
                    "SNOMED", SnomedCodeBpReading, BloodPressureLink.ReadingTerm),
                Subject = systolic.Subject,
                Context = systolic.Context,
                Issued = systolic.Issued,
                Performer = systolic.Performer,
                Comment = comments.Count == 0 ? null : string.Join(System.Environment.NewLine, comments),
                Extension = systolic.Extension.ToList(),
                Component = new[] { systolic, diastolic }
                    .Select(o => new Observation.ComponentComponent { Code = o.Code, Value = o.Value })
                    .ToList()
            };
        }
    }
}
