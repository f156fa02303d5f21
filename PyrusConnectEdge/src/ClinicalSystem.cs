/*
 * Parses each relative url into resource, id, operation and query, then sends GET, POST and PUT to
 * the wrapped adapter. It prefers the adapter's header-taking interfaces and falls back to the
 * plain calls. Appointment calls need an appointment interface. Attachments, patient appointments
 * and the change feed exist only on the newer interfaces, and other adapters get
 * NotSupportedException. A url that matches no case gives ArgumentException, and every delete is
 * refused.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using Common;
using com.mireto.pyrusium.contracts;

namespace ClinicalSystemWrapper {
    /// <summary>
    /// Routes FHIR REST requests to one adapter. Resource names ignore case; the header overloads
    /// are used where the adapter has them.
    /// </summary>
    public class ClinicalSystem : IPlugin {
        private readonly IClinicalSystemAdapter _adapter;

        public ClinicalSystem(IClinicalSystemAdapter adapter) {
            _adapter = adapter;
        }

        public string Name => _adapter.GetType().Name;

        /// <summary>
        /// Null when the adapter's assembly name carries no version.
        /// </summary>
        public string Version => _adapter.GetType().Assembly.GetName().Version?.ToString();

        /// <summary>
        /// Null when the adapter lacks the header interface; each call site tests this and falls
        /// back to the plain adapter.
        /// </summary>
        private IClinicalSystemAdapter2 Adapter2 => _adapter as IClinicalSystemAdapter2;

        /// <summary>
        /// Unlike the other casts, this throws as soon as it is read, so only the fallback branches
        /// that reach it fail for an adapter without appointments.
        /// </summary>
        private IAppointmentAdapter Appointments => _adapter as IAppointmentAdapter ?? throw new NotSupportedException($"{Name} does not book appointments");

        private IAppointmentAdapter2 Appointments2 => _adapter as IAppointmentAdapter2;

        public string Get(string url, NameValueCollection headers) {
            var request = new Request(url);
            var query = request.Query;
            // Cases are tried in order, and the guards tell apart the shapes of one resource.
            // "/Patient" searches, "/Patient/12" reads demographics and "/Patient/12/$everything"
            // reads the record. Any other operation falls through to UnknownUrl.
            switch (request.Resource) {
                case "METADATA" when request.Id == null:
                    // Even with the header interface, a null answer from it falls back to the
                    // plain property.
                    return Adapter2?.GetMetadata(headers) ?? _adapter.Metadata;
                case "SESSION" when request.Id == null:
                    return Adapter2?.GetCurrentSession(headers) ?? _adapter.CurrentSession;
                case "PATIENT" when request.Id == null:
                    return FindPatients(query, headers, url);
                case "PATIENT" when request.Operation == null:
                    return Adapter2 != null ? Adapter2.GetPatientDemographics(request.Id, headers) : _adapter.GetPatientDemographics(request.Id);
                case "PATIENT" when request.Operation == "$EVERYTHING":
                    return Adapter2 != null ? Adapter2.GetPatientRecord(request.Id, headers) : _adapter.GetPatientRecord(request.Id);
                case "ORGANIZATION" when request.IsRead:
                    return Adapter2 != null ? Adapter2.GetOrganisation(request.Id, headers) : _adapter.GetOrganisation(request.Id);
                case "PRACTITIONER" when request.IsRead:
                    return Adapter2 != null ? Adapter2.GetUser(request.Id, headers) : _adapter.GetUser(request.Id);
                case "LOCATION" when request.IsRead:
                    return Adapter2 != null ? Adapter2.GetLocation(request.Id, headers) : _adapter.GetLocation(request.Id);
                case "VALUESET" when request.IsRead:
                    return Adapter2 != null ? Adapter2.GetValueSet(request.Id, headers) : _adapter.GetValueSet(request.Id);
                case "BINARY" when request.IsRead:
                    return (Adapter2 ?? throw new NotSupportedException($"{Name} has no attachments")).GetAttachment(request.Id, headers);
                // A schedule, slot list or appointment list needs its key query parameter. A
                // missing "date" on slots and appointments is passed on as null.
                case "SCHEDULE" when request.Id == null && query["date"] != null:
                    return Appointments2 != null ? Appointments2.GetSchedule(query["date"], headers) : Appointments.GetSchedule(query["date"]);
                case "SLOT" when request.Id == null && query["schedule"] != null:
                    return Appointments2 != null ? Appointments2.GetSlot(query["schedule"], query["date"], headers) : Appointments.GetSlot(query["schedule"], query["date"]);
                case "APPOINTMENT" when request.Id == null && query["schedule"] != null:
                    return Appointments2 != null ? Appointments2.GetAppointment(query["schedule"], query["date"], headers) : Appointments.GetAppointment(query["schedule"], query["date"]);
                case "APPOINTMENT" when request.Id == null && query["patient"] != null:
                    return (Appointments2 ?? throw new NotSupportedException($"{Name} has no patient appointments")).GetAppointments(query["patient"], headers);
                default:
                    throw UnknownUrl(url);
            }
        }

        /// <summary>
        /// Query keys are checked in a fixed order, so a url with both identifier and birthdate
        /// searches by identifier alone. A family or given name on its own is enough for a name
        /// search.
        /// </summary>
        private string FindPatients(NameValueCollection query, NameValueCollection headers, string url) {
            if (query["identifier"] != null) {
                return Adapter2 != null ? Adapter2.FindPatientByIdentifier(query["identifier"], headers) : _adapter.FindPatientByIdentifier(query["identifier"]);
            }
            if (query["birthdate"] != null) {
                return Adapter2 != null ? Adapter2.FindPatientByBirthDate(query["birthdate"], headers) : _adapter.FindPatientByBirthDate(query["birthdate"]);
            }
            if (query["family"] != null || query["given"] != null) {
                return Adapter2 != null ? Adapter2.FindPatientByName(query["family"], query["given"], headers) : _adapter.FindPatientByName(query["family"], query["given"]);
            }
            if (query["_lastUpdated"] != null) {
                // The demographics feed unless the whole record is asked for with _summary=false.
                var demographicsOnly = !string.Equals(query["_summary"], "false", StringComparison.OrdinalIgnoreCase);
                // The _summary test ignores case, so "False" also asks for the whole record.
                return (Adapter2 ?? throw new NotSupportedException($"{Name} has no change feed")).GetChangedPatients(query["_lastUpdated"], demographicsOnly, headers);
            }
            throw UnknownUrl(url);
        }

        /// <summary>
        /// Only appointment posts through the header interface return an answer. Old-style
        /// appointment posts, slot posts and patient posts return null.
        /// </summary>
        public string Post(string url, string data, NameValueCollection headers) {
            var request = new Request(url);
            switch (request.Resource) {
                case "APPOINTMENT" when request.Id == null:
                    if (Appointments2 != null) {
                        return Appointments2.PostAppointment(data, headers);
                    }
                    Appointments.PostAppointment(data);
                    return null;
                case "SLOT" when request.Id == null:
                    if (Appointments2 != null) {
                        Appointments2.PostSlot(data, headers);
                    } else {
                        Appointments.PostSlot(data);
                    }
                    return null;
                // A post to "/Patient/12" adds to that patient's record with no operation, while
                // Put passes "PUT".
                case "PATIENT" when request.IsRead:
                    AddToPatientRecord(request.Id, data, null, headers);
                    return null;
                default:
                    throw UnknownUrl(url);
            }
        }

        public void Put(string url, string data, NameValueCollection headers) {
            var request = new Request(url);
            if (request.Resource != "PATIENT" || !request.IsRead) {
                throw UnknownUrl(url);
            }
            AddToPatientRecord(request.Id, data, "PUT", headers);
        }

        public void Delete(string url, NameValueCollection headers) {
            throw new NotSupportedException($"{Name} does not delete ({url})");
        }

        private void AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers) {
            if (Adapter2 != null) {
                Adapter2.AddToPatientRecord(patientId, data, operation, headers);
            } else {
                _adapter.AddToPatientRecord(patientId, data, operation);
            }
        }

        private static ArgumentException UnknownUrl(string url) {
            return new ArgumentException($"The url is not supported: {url}");
        }

        /// <summary>
        /// A relative url such as "/Patient/12/$everything?x=y": the resource name upper-cased, the
        /// id, the operation and the query.
        /// </summary>
        private class Request {
            /// <summary>
            /// Splits at the first '?' only, so later question marks stay in the query. For
            /// example, "/patient/12/$everything?a=b" gives Resource "PATIENT", Id "12", Operation
            /// "$EVERYTHING" and query a=b, with the id's case kept. A null url gives a null
            /// Resource, which matches no case.
            /// </summary>
            public Request(string url) {
                var parts = (url ?? string.Empty).Split(new[] { '?' }, 2);
                var path = parts[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                Resource = path.FirstOrDefault()?.ToUpperInvariant();
                Id = path.Length > 1 ? path[1] : null;
                // Segments after the id are joined back together, so "/Patient/12/a/b" gives
                // Operation "A/B", which no case accepts.
                Operation = path.Length > 2 ? string.Join("/", path.Skip(2)).ToUpperInvariant() : null;
                Query = HttpUtility.ParseQueryString(parts.Length > 1 ? parts[1] : string.Empty);
            }

            public string Resource { get; }
            public string Id { get; }
            public string Operation { get; }
            public NameValueCollection Query { get; }
            /// <summary>
            /// A read has an id and no operation, the shape most single-resource cases require.
            /// </summary>
            public bool IsRead => Id != null && Operation == null;
        }
    }
}
