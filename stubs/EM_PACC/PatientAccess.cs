// Stand-in for the EMIS Partner API COM server (ProgID EM_PACC.PatientAccess): answers from the XML files in the folder named by EM_PACC_DATA.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EM_PACC
{
    /// <summary>
    /// Every method returns status 1. Outcome 1 with an empty errorMsg is success; outcome 2 with
    /// the error text in errorMsg is failure. README.md describes the data folder.
    /// </summary>
    public class PatientAccess
    {
        private const string SessionExpired = "The Session has expired or is not valid. A new Logon must be performed";
        private const string SlotAvailable = "Slot Available";
        private static readonly XNamespace Ns = "http://www.e-mis.com/emisopen/MedicalRecord";

        // Sessions live as long as the process, as in the server; each belongs to the object that logged on.
        private static readonly ConcurrentDictionary<string, (PatientAccess Owner, XElement User)> Sessions =
            new ConcurrentDictionary<string, (PatientAccess Owner, XElement User)>();

        // One practice per data folder for the whole process, as the server holds one whatever session asks.
        private static readonly ConcurrentDictionary<string, Practice> Practices = new ConcurrentDictionary<string, Practice>();

        private readonly string _folder;
        private readonly HashSet<string> _loginIds = new HashSet<string>();
        private readonly XElement _organisation;
        private readonly XElement _users;
        private readonly XElement _patients;
        private readonly XElement _configuration;
        private readonly XElement _sessions;
        private readonly Dictionary<int, XElement> _slotLists;

        public PatientAccess()
        {
            var folder = Environment.GetEnvironmentVariable("EM_PACC_DATA");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new InvalidOperationException($"EM_PACC_DATA must name the data folder, not '{folder}'");
            }

            _folder = Path.GetFullPath(folder);
            var practice = Practices.GetOrAdd(_folder, f => new Practice(f));
            _organisation = practice.Organisation;
            _users = practice.Users;
            _patients = practice.Patients;
            _configuration = practice.Configuration;
            _sessions = practice.Sessions;
            _slotLists = practice.SlotLists;
        }

        /// <summary>
        /// Ends every session, so the next call with one gives the session-expired message.
        /// </summary>
        public static void ExpireSessions() => Sessions.Clear();

        public int InitializeWithID(int mode, string host, string cert, string volumeGroup, string organisation, string supplierId,
            out object outcome, out object product, out object version, out object errCode, out object errorMsg, out object session, out object loginId)
        {
            product = "EM_PACC stand-in";
            version = typeof(PatientAccess).Assembly.GetName().Version.ToString();
            session = loginId = null;
            if (!string.IsNullOrEmpty(organisation)
                && organisation != (string)_organisation.Element("DBID")
                && organisation != (string)_organisation.Element("NationalCode"))
            {
                outcome = 2;
                errCode = 1;
                errorMsg = $"Organisation {organisation} is not known";
                return 1;
            }

            var id = Guid.NewGuid().ToString("B").ToUpperInvariant();
            lock (_loginIds) _loginIds.Add(id);
            loginId = id;
            session = Guid.NewGuid().ToString("B").ToUpperInvariant();
            outcome = 1;
            errCode = 0;
            errorMsg = string.Empty;
            return 1;
        }

        public int Logon(string loginId, string user, string password, out object sessionId, out object outcome, out object errorMsg)
        {
            sessionId = null;
            outcome = 2;
            bool initialised;
            lock (_loginIds) initialised = _loginIds.Contains(loginId ?? string.Empty);
            var account = _users.Elements("User")
                .FirstOrDefault(u => (string)u.Attribute("UserName") == user && (string)u.Attribute("Password") == password);
            if (!initialised)
            {
                errorMsg = "The login id is not valid: InitializeWithID must come first";
            }
            else if (account == null)
            {
                errorMsg = "The user name or password is not valid";
            }
            else
            {
                var id = Guid.NewGuid().ToString("B").ToUpperInvariant();
                Sessions[id] = (this, account.Element("CurrentUser"));
                sessionId = id;
                outcome = 1;
                errorMsg = string.Empty;
            }
            return 1;
        }

        public int GetCurrentUser(string sessionId, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => user.ToString(), out reply, out outcome, out errorMsg);

        public int GetOrganisation(string sessionId, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => _organisation.ToString(), out reply, out outcome, out errorMsg);

        public int GetCurrentPatientID(string sessionId, out int id, out object outcome, out object errorMsg)
        {
            var status = Call(sessionId, user => (int?)_patients.Attribute("CurrentPatientID") ?? throw new InvalidOperationException("No patient is selected"),
                out var reply, out outcome, out errorMsg);
            id = reply as int? ?? 0;
            return status;
        }

        public int GetMatchedPatient(string sessionId, string searchString, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => Matches((patient, registration) => IsMatch(registration, searchString?.Trim() ?? string.Empty)),
                out reply, out outcome, out errorMsg);

        public int GetChangedPatients(string sessionId, string lastUpdated, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => Matches((patient, registration) => Date((string)patient.Attribute("DemographicsChanged")) >= Date(lastUpdated)),
                out reply, out outcome, out errorMsg);

        public int GetChangedPatientsMR(string sessionId, string lastUpdated, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => Matches((patient, registration) => Date((string)patient.Attribute("RecordChanged")) >= Date(lastUpdated)),
                out reply, out outcome, out errorMsg);

        public int GetMedicalRecord(string sessionId, int patientId, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => PatientFile("MedicalRecord", patientId.ToString()), out reply, out outcome, out errorMsg);

        public int GetPatientDemographics(string sessionId, int patientId, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => PatientFile("Demographics", patientId.ToString()), out reply, out outcome, out errorMsg);

        public int GetBase64AttachmentData(string sessionId, int patientId, string guid, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user =>
            {
                // Only an attachment that the patient's record names is found.
                var file = !string.IsNullOrEmpty(guid) && PatientFile("MedicalRecord", patientId.ToString()).Contains(guid)
                    ? Directory.GetFiles(Path.Combine(_folder, "Attachments"), guid + ".*").FirstOrDefault()
                    : null;
                if (file == null) throw new InvalidOperationException("Object reference not set to an instance of an object");
                return new XElement("Attachment", new XElement("filedata", Convert.ToBase64String(File.ReadAllBytes(file)))).ToString();
            }, out reply, out outcome, out errorMsg);

        /// <summary>
        /// Writes the record to Filed/{patientId}_{n}.xml, copies its attachment files there from
        /// tempFolder and marks the patient's record changed today.
        /// </summary>
        public int FileRecord(string sessionId, string mode, string patientId, string xml, string tempFolder, out object outcome, out object errorMsg)
            => Call(sessionId, user =>
            {
                var patient = Patient(patientId);
                var record = XElement.Parse(xml);
                if (record.Name != Ns + "MedicalRecord") throw new InvalidOperationException("The XML to file is not a MedicalRecord");

                var filed = Directory.CreateDirectory(Path.Combine(_folder, "Filed")).FullName;
                foreach (var address in record.Descendants(Ns + "Attachment").Select(a => (string)a.Element(Ns + "Address")))
                {
                    File.Copy(Path.Combine(tempFolder, address), Path.Combine(filed, Path.GetFileName(address)), true);
                }

                var n = 1;
                while (File.Exists(Path.Combine(filed, $"{patientId}_{n}.xml"))) n++;
                File.WriteAllText(Path.Combine(filed, $"{patientId}_{n}.xml"), xml);
                patient.SetAttributeValue("RecordChanged", DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                return null;
            }, out _, out outcome, out errorMsg);

        public int GetAppointmentConfiguration(string sessionId, string startDate, string endDate, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => _configuration.ToString(), out reply, out outcome, out errorMsg);

        public int GetAppointmentSessions(string sessionId, int mode, string filter, string startDate, string endDate, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => new XElement("AppointmentSessionList", SessionsBetween(startDate, endDate)).ToString(),
                out reply, out outcome, out errorMsg);

        public int GetSlotsForSession(string sessionId, int appointmentSessionId, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user => _slotLists.TryGetValue(appointmentSessionId, out var slots)
                    ? slots.ToString()
                    : throw new InvalidOperationException("Session not Found"),
                out reply, out outcome, out errorMsg);

        public int GetPatientAppointments(string sessionId, string patientId, string startDate, string endDate, out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user =>
            {
                Patient(patientId);
                return new XElement("PatientAppointmentList",
                    SessionsBetween(startDate, endDate)
                        .SelectMany(s => _slotLists[(int)s.Element("DBID")].Elements("Slot"))
                        .Where(slot => IsBookedFor(slot, patientId))
                        .Select(ToAppointment)).ToString();
            }, out reply, out outcome, out errorMsg);

        public int SetSlotType(string sessionId, int slotId, string slotType, string text, out object outcome, out object errorMsg)
            => Call(sessionId, user =>
            {
                var type = _configuration.Descendants("SlotType").FirstOrDefault(t => (string)t.Element("ID") == slotType)
                           ?? throw new InvalidOperationException($"Slot type {slotType} not found");
                var slot = Slot(slotId);
                if (slot.Element("Type") == null) slot.Add(new XElement("Type"));
                slot.Element("Type").ReplaceNodes(
                    new XElement("TypeID", slotType),
                    new XElement("Description", string.IsNullOrEmpty(text) ? (string)type.Element("Display") : text));
                return null;
            }, out _, out outcome, out errorMsg);

        /// <summary>
        /// Books a free slot; with no patient id the slot is booked without a patient. The reply is
        /// the new patient appointment.
        /// </summary>
        public int BookAppointment(string sessionId, int slotId, string patientId, string reason, string userId, string notes,
            out object reply, out object outcome, out object errorMsg)
            => Call(sessionId, user =>
            {
                var slot = Slot(slotId);
                if ((string)slot.Element("Status") != SlotAvailable) throw new InvalidOperationException($"Slot {slotId} is already booked");

                var patients = new XElement("PatientList");
                if (!string.IsNullOrEmpty(patientId))
                {
                    patients.Add(new XElement("Patient", new XElement("DBID", patientId), new XElement("FullName", FullName(patientId))));
                }
                slot.SetElementValue("Status", "Booked");
                slot.SetElementValue("Reason", reason ?? string.Empty);
                slot.Element("PatientList")?.Remove();
                slot.Add(patients);
                return ToAppointment(slot).ToString();
            }, out reply, out outcome, out errorMsg);

        public int CancelAppointment(string sessionId, int slotId, string patientId, out object outcome, out object errorMsg)
            => Call(sessionId, user =>
            {
                var slot = Slot(slotId);
                if (!IsBookedFor(slot, patientId)) throw new InvalidOperationException($"Slot {slotId} is not booked for patient {patientId}");

                slot.SetElementValue("Status", SlotAvailable);
                slot.SetElementValue("Reason", string.Empty);
                slot.Element("PatientList").RemoveNodes();
                return null;
            }, out _, out outcome, out errorMsg);

        /// <summary>
        /// Runs work for a live session of this object; any exception becomes outcome 2 and its
        /// message, as the server reports failures.
        /// </summary>
        private int Call(string sessionId, Func<XElement, object> work, out object reply, out object outcome, out object errorMsg)
        {
            reply = null;
            outcome = 2;
            if (sessionId == null || !Sessions.TryGetValue(sessionId, out var session) || session.Owner != this)
            {
                errorMsg = SessionExpired;
                return 1;
            }

            try
            {
                lock (_slotLists) reply = work(session.User);
                outcome = 1;
                errorMsg = string.Empty;
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
            }
            return 1;
        }

        private static DateTime Date(string text) => DateTime.ParseExact(text ?? string.Empty, "dd/MM/yyyy", CultureInfo.InvariantCulture);

        private XElement Patient(string patientId)
            => _patients.Elements("Patient").FirstOrDefault(p => (string)p.Attribute("ID") == patientId)
               ?? throw new InvalidOperationException($"Patient {patientId} not found");

        private string PatientFile(string folder, string patientId)
        {
            Patient(patientId);
            return File.ReadAllText(Path.Combine(_folder, folder, $"{patientId}.xml"));
        }

        private XElement Registration(string patientId) => XElement.Parse(PatientFile("Demographics", patientId)).Element(Ns + "Registration");

        private static string Field(XElement registration, string name) => (string)registration?.Element(Ns + name) ?? string.Empty;

        private string FullName(string patientId)
        {
            var registration = Registration(patientId);
            return string.Join(" ", new[] { "Title", "FirstNames", "FamilyName" }.Select(n => Field(registration, n)).Where(n => n != string.Empty));
        }

        /// <summary>
        /// A dd/MM/yyyy search matches the birth date, ten digits the NHS number, anything else the
        /// surname alone or forenames (or their start) followed by the surname, ignoring case.
        /// </summary>
        private static bool IsMatch(XElement registration, string search)
        {
            if (DateTime.TryParseExact(search, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return DateTime.TryParseExact(Field(registration, "DateOfBirth"), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var born)
                       && born == date;
            }

            var digits = search.Replace(" ", string.Empty);
            if (digits.Length == 10 && digits.All(char.IsDigit)) return Field(registration, "NhsNumber").Replace(" ", string.Empty) == digits;

            var surname = Field(registration, "FamilyName");
            if (surname == string.Empty) return false;
            if (string.Equals(search, surname, StringComparison.OrdinalIgnoreCase)) return true;
            return search.EndsWith(" " + surname, StringComparison.OrdinalIgnoreCase)
                   && Field(registration, "FirstNames").StartsWith(search.Substring(0, search.Length - surname.Length - 1).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The PatientMatches reply for the patients that pass the filter.
        /// </summary>
        private string Matches(Func<XElement, XElement, bool> filter)
        {
            var list = new XElement("PatientList");
            foreach (var patient in _patients.Elements("Patient"))
            {
                var id = (string)patient.Attribute("ID");
                var registration = Registration(id);
                if (filter(patient, registration))
                {
                    // A match is the patient's registration, its DBID being the patient id.
                    list.Add(new XElement("Patient", new XElement("DBID", id), registration.Elements().Where(e => e.Name.LocalName != "DBID").Select(Bare)));
                }
            }
            return new XElement("PatientMatches", list).ToString();
        }

        // The replies are written without a namespace, like the others of the server.
        private static XElement Bare(XElement element)
            => new XElement(element.Name.LocalName, element.Attributes().Where(a => !a.IsNamespaceDeclaration),
                element.HasElements ? element.Elements().Select(Bare) : (object)element.Value);

        private IEnumerable<XElement> SessionsBetween(string startDate, string endDate)
        {
            var from = Date(startDate);
            var to = Date(endDate);
            return _sessions.Elements("AppointmentSession").Where(s => Date((string)s.Element("Date")) >= from && Date((string)s.Element("Date")) <= to);
        }

        private XElement Slot(int slotId)
            => _slotLists.Values.SelectMany(l => l.Elements("Slot")).FirstOrDefault(s => (int)s.Element("DBID") == slotId)
               ?? throw new InvalidOperationException($"Slot {slotId} not found");

        private static bool IsBookedFor(XElement slot, string patientId)
            => slot.Elements("PatientList").Elements("Patient").Any(p => (string)p.Element("DBID") == patientId);

        private XElement ToAppointment(XElement slot)
        {
            var session = _sessions.Elements("AppointmentSession").First(s => _slotLists[(int)s.Element("DBID")] == slot.Parent);
            return new XElement("Appointment",
                new XElement("SlotID", (string)slot.Element("DBID")),
                new XElement("Date", (string)session.Element("Date")),
                slot.Element("StartTime"),
                new XElement("Duration", (string)slot.Element("SlotLength")),
                slot.Element("Status"),
                slot.Element("Type"),
                slot.Element("Reason"),
                slot.Element("Notes"),
                new XElement("SessionName", (string)session.Element("Name")),
                session.Element("Site"),
                session.Element("HolderList"));
        }

        /// <summary>
        /// The practice read from a data folder; its changes are kept in memory, under the lock of SlotLists.
        /// </summary>
        private sealed class Practice
        {
            public readonly XElement Organisation;
            public readonly XElement Users;
            public readonly XElement Patients;
            public readonly XElement Configuration;
            public readonly XElement Sessions;
            public readonly Dictionary<int, XElement> SlotLists;

            public Practice(string folder)
            {
                XElement Load(string name) => XElement.Load(Path.Combine(folder, name));

                Organisation = Load("Organisation.xml");
                Users = Load("Users.xml");
                Patients = Load("Patients.xml");
                Configuration = Load("AppointmentConfiguration.xml");
                Sessions = Load("AppointmentSessions.xml");
                SlotLists = Sessions.Elements("AppointmentSession").ToDictionary(s => (int)s.Element("DBID"), s =>
                {
                    var file = Path.Combine(folder, "Slots", $"{(int)s.Element("DBID")}.xml");
                    return File.Exists(file) ? XElement.Load(file) : new XElement("SlotList");
                });
            }
        }
    }
}
