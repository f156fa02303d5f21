/*
 * Wraps a late-bound EM_PACC PatientAccess object and exposes its patient, record, user and
 * appointment calls as typed methods that return reply strings. The expected order is Create, then
 * InitialiseWithId or LvInitialiseWithId, then Logon, then any data call; each step stores the
 * session or login id that later calls pass back to the API. Every call is bracketed by Start and
 * Stop for timing, and its status, outcome and error text are checked by CheckForException, which
 * throws InvalidOperationException on failure. Replies go through AsString, which substitutes a
 * default for null and raises EmitData. The current user and organisation are cached per
 * organisation context.
 */
using System;

namespace EmisAdapter
{
    public class Emis
    {
        /// <summary>
        /// GetCurrentUser and GetOrganisation also serve as cache keys, so renaming them changes
        /// which cached entries are found.
        /// </summary>
        private const string MethodGetCurrentUser = "GetCurrentUser";
        private const string MethodGetOrganisation = "GetOrganisation";
        private const string MethodGetAppointmentSessions = "GetAppointmentSessions";
        private const string MethodGetSlotsForSession = "GetSlotsForSession";

        /// <summary>
        /// Dynamic, so every member call below binds at run time and a wrong name or argument list
        /// fails only when it is called.
        /// </summary>
        private dynamic _api;
        /// <summary>
        /// Written by Start and read by Stop, Emit and CheckForException, so it always names the
        /// most recently started call.
        /// </summary>
        private string _currentMethod;
        /// <summary>
        /// Set only by InitialiseWithId; it scopes the string cache and appears in error messages.
        /// LvInitialiseWithId leaves it unchanged.
        /// </summary>
        private string _orgContext;
        private string _sessionId;
        private string _loginId;
        /// <summary>
        /// Lifetime passed to the string cache for the current user and organisation.
        /// </summary>
        private readonly TimeSpan _eightHours;

        public event EmitDataEventHandler EmitData;

        /// <summary>
        /// Null is read as an empty string, so API calls made before initialise or logon pass ""
        /// rather than null.
        /// </summary>
        protected string SessionId
        {
            get => _sessionId ?? string.Empty;
            set => _sessionId = value;
        }

        protected string LoginId
        {
            get => _loginId ?? string.Empty;
            set => _loginId = value;
        }

        /// <summary>
        /// Moves from Null through Created and one of the Initialised states to LoggedOn; Reset
        /// returns it to Null.
        /// </summary>
        public ApiState State { get; protected set; }

        public Emis()
        {
            _eightHours = new TimeSpan(8, 0, 0);
        }

        /// <summary>
        /// Calling this again while an API object exists does nothing, so existing session state is
        /// kept.
        /// </summary>
        public virtual void Create()
        {
            var apiIsInitialised = _api != null;
            if (apiIsInitialised)
            {
                return;
            }
            Reset();

            // Tries the COM ProgID first, then falls back to an assembly-qualified .NET type name.
            var patientAccessType = Type.GetTypeFromProgID("EM_PACC.PatientAccess") ?? Type.GetType("EM_PACC.PatientAccess, EM_PACC");
            _api = Activator.CreateInstance(patientAccessType);

            State = ApiState.Created;
        }

        /// <summary>
        /// Clears the API object and all session data, so the next Create builds a fresh instance
        /// and must be followed by a new initialise and logon.
        /// </summary>
        public void Reset()
        {
            _api = null;
            State = ApiState.Null;
            _loginId = null;
            _sessionId = null;
            _currentMethod = null;
            _orgContext = null;
        }

        /// <summary>
        /// Passes address, uci and volumeGroup with an empty organisation and does not record an
        /// organisation context, unlike InitialiseWithId.
        /// </summary>
        public void LvInitialiseWithId(string address, string uci, string volumeGroup, string supplierId, out object product, out object version)
        {
            object outcome, errCode, errorMsg, session, loginId;
            try
            {
                Start("InitializeWithId");
                var status = _api.InitializeWithID(0, address, uci, volumeGroup, string.Empty, supplierId, out outcome, out product, out version, out errCode, out errorMsg, out session, out loginId);

                Initialise(status, session, loginId, outcome, errorMsg);
            }
            finally
            {
                Stop();
            }

        }

        // Made virtual to allow Unit Testing without requiring an Emis client
        public virtual void InitialiseWithId(string host, string organisation, string supplierId, out object product, out object version)
        {
            object outcome, errCode, errorMsg, session, loginId;
            try
            {
                Start("InitializeWithId");
                // args: referenced enum, host, cert, volumeGroup, organisation, supplierid, out outcome, out product, out version, out errCode, out errorMsg, out session, out loginId
                var status = _api.InitializeWithID(2, host, string.Empty, string.Empty, organisation, supplierId, out outcome, out product, out version, out errCode, out errorMsg, out session, out loginId);

                Initialise(status, session, loginId, outcome, errorMsg);
                // Only reached if Initialise did not throw, so a failed initialise leaves the
                // previous organisation context in place.
                _orgContext = organisation;
            }
            finally
            {
                Stop();
            }
        }

        // Made virtual to allow Unit Testing without requiring an Emis client
        public virtual void Logon(string user, string password)
        {
            object outcome, errorMsg, sessionId;
            try
            {
                Start("Logon");
                // Uses the login id stored by Initialise, so an initialise call must have
                // succeeded first.
                var status = (int)_api.Logon(LoginId, user, password, out sessionId, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
                // Replaces the session id from initialise with the one issued at logon, which all
                // later calls send.
                SessionId = sessionId as string;
                State = ApiState.LoggedOn;
            }
            finally
            {
                Stop();
            }

        }

        public virtual string GetMatchedPatient(string searchString)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start("GetMatchedPatient");
                var status = (int)_api.GetMatchedPatient(SessionId, searchString, out reply, out outcome, out errorMsg);
                // Outcome 3 is accepted here as well as 1; a null reply then becomes an empty
                // patient list.
                CheckForException(status, errorMsg, outcome, new[] { 1, 3 });
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "<PatientMatches><PatientList /></PatientMatches>");
        }

        public virtual string GetMedicalRecord(int patientId)
        {
            object outcome, reply, errorMsg;
            try
            {
                // The patient id goes into the timer label, so each patient gets its own label in
                // timers and emitted data.
                Start($"GetMedicalRecord({patientId})");
                var status = (int)_api.GetMedicalRecord(SessionId, patientId, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "");
        }

        public virtual string GetAttachment(int patientId, string guid)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start($"GetBase64AttachmentData({guid})");
                var status = (int)_api.GetBase64AttachmentData(SessionId, patientId, guid, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "");
        }

        public virtual string GetPatientDemographics(int patientId)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start($"GetPatientDemographics({patientId})");
                var status = (int)_api.GetPatientDemographics(SessionId, patientId, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "");
        }

        public virtual void FileRecord(int patientId, string xml)
        {
            // Null or empty XML skips the API call, the emit and the temporary file clean-up.
            if (string.IsNullOrEmpty(xml)) { return; }

            object outcome, errorMsg;
            try
            {
                Start($"FileRecord({patientId})");
                // The outgoing XML is emitted before filing, under the FileRecord label, so
                // listeners see it even if the call fails.
                Emit(xml);
                // Format "D" writes plain decimal digits, e.g. 42 becomes "42" and -5 becomes
                // "-5".
                var status = (int)_api.FileRecord(SessionId, "PASS", patientId.ToString("D"), xml, Common.FileUtils.MireToTempFolder, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

            // There may have been attachments
            Common.FileUtils.ClearTemporaryFiles(MedicalRecordType.ListAttachmentFiles(xml));
        }

        public virtual int GetCurrentPatientId()
        {
            int id;
            object outcome, errorMsg;
            try
            {
                Start("GetCurrentPatientID");
                var status = (int)_api.GetCurrentPatientID(SessionId, out id, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
                // The return inside try still runs the finally block, so the timer is stopped
                // before the id is handed back.
                return id;
            }
            finally
            {
                Stop();
            }

        }

        // The same user can select different organisations therefore we need to use strings that are scoped to the org
        public virtual string GetCurrentUser() 
            => Common.StringCache.Get(_orgContext, MethodGetCurrentUser) ?? DoGetCurrentUser();

        /// <summary>
        /// Runs only on a cache miss; the reply is cached only after CheckForException passes, so
        /// failures are never cached and the next call retries.
        /// </summary>
        private string DoGetCurrentUser()
        {
            object reply;
            string value;
            object outcome, errorMsg;
            try
            {
                Start(MethodGetCurrentUser);
                var status = (int)_api.GetCurrentUser(SessionId, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

            value = AsString(reply, "");
            // The key pairs the organisation context with the method name, so one user switching
            // organisations gets a separate entry per organisation.
            Common.StringCache.Add(_orgContext, MethodGetCurrentUser, value, _eightHours);
            return value;
        }

        // This is the organisation the user is registered to
        public virtual string GetOrganisation() 
            => Common.StringCache.Get(_orgContext, MethodGetOrganisation) ?? DoGetOrganisation();

        private string DoGetOrganisation()
        {
            object reply;
            string value;
            object outcome, errorMsg;
            try
            {
                Start(MethodGetOrganisation);
                // Convert.ToInt32 accepts any convertible status value, whereas the other methods
                // use a direct cast.
                var status = Convert.ToInt32(_api.GetOrganisation(SessionId, out reply, out outcome, out errorMsg));
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

            value = AsString(reply, "");
            // Cached like the current user, keyed by organisation context, for eight hours.
            Common.StringCache.Add(_orgContext, MethodGetOrganisation, value, _eightHours);
            return value;
        }

        public virtual string GetAppointmentConfiguration(string startDate, string endDate)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start("GetAppointmentConfiguration");
                var status = (int)_api.GetAppointmentConfiguration(SessionId, startDate, endDate, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "");
        }

        public virtual string GetPatientAppointments(string patientId, string startDate, string endDate)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start("GetPatientAppointments");
                var status = (int)_api.GetPatientAppointments(SessionId, patientId, startDate, endDate, out reply, out outcome, out errorMsg);
                // Outcome 3 is accepted as well as 1; a null reply then returns an empty string.
                CheckForException(status, errorMsg, outcome, new[] { 1, 3 });
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "");
        }

        public virtual string GetAppointmentSessions(string date)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start(MethodGetAppointmentSessions);
                // Passes the same date as start and end, so the request covers that single day;
                // the 0 and empty string arguments are fixed.
                var status = (int)_api.GetAppointmentSessions(SessionId, 0, "", date, date, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome, new[] { 1, 3 });
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "");
        }

        public virtual string GetSlotsForSession(int appointmentSessionId)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start(MethodGetSlotsForSession);
                var status = (int)_api.GetSlotsForSession(SessionId, appointmentSessionId, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            catch (InvalidOperationException ex)
            {
                // CheckForException puts the API error text into its message, so a "Session not
                // Found" error lands here and is turned into an empty slot list instead of an
                // exception.
                if (ex.Message.Contains("Session not Found"))
                {
                    reply = null;
                }
                else
                {
                    // Any other InvalidOperationException is rethrown unchanged after Stop runs.
                    throw;
                }
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "<SlotList />");
        }

        public virtual void SetSlotType(int slotId, string slotType, string text)
        {
            object outcome, errorMsg;
            try
            {
                Start("SetSlotType");
                var status = (int)_api.SetSlotType(SessionId, slotId, slotType, text, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }

        }

        public virtual string BookAppointment(string patientId, int slotId, string reason, string userId)
        {
            // Initialised to null because a caught FormatException can skip the assignment, and
            // reply is read after the try block.
            object reply = null;
            object outcome, errorMsg;
            try
            {
                Start("BookAppointment");
                var status = (int)_api.BookAppointment(SessionId, slotId, patientId, reason, userId, string.Empty, out reply, out outcome, out errorMsg); // patient can be empty first pass
                CheckForException(status, errorMsg, outcome);
            }
            catch (FormatException)
            {
            }
            finally
            {
                // A FormatException is caught without rethrowing, so the method then returns the
                // reply if set, otherwise an empty string.
                Stop();
            }

            return AsString(reply, "");
        }

        public virtual void CancelAppointment(string patientId, int slotId)
        {
            object outcome, errorMsg;
            try
            {
                Start("CancelAppointment");
                var status = (int)_api.CancelAppointment(SessionId, slotId, patientId, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome);
            }
            finally
            {
                Stop();
            }
        }

        // Keep track of API methods being called
        private void Start(string methodName)
        {
            // The timer key is the method name, and Stop reads it back from the shared field, so
            // Start and Stop must pair within one call.
            _currentMethod = methodName;
            Common.Timers.Start(methodName);
        }

        private void Stop()
        {
            Common.Timers.Stop(_currentMethod);
        }

        /// <summary>
        /// Accepts outcome 4 as success, e.g. status 1, outcome 4 and no error text passes and sets
        /// InitialisedPwdExpired, while outcome 1 sets InitialisedPwdOk.
        /// </summary>
        private void Initialise(int status, object session, object loginId, object outcome, object errorMsg)
        {
            CheckForException(status, errorMsg, outcome, new[] { 1, 4 });
            SessionId = session as string;
            LoginId = loginId as string;
            // 4-Password Expired (but might be valid to do admin).
            State = Convert.ToInt32(outcome) == 4 ? ApiState.InitialisedPwdExpired : ApiState.InitialisedPwdOk;
        }

        private void CheckForException(int status, object errorMsg, object outcome, int[] expectedOutcomes = null)
        {
            // The result of the interface is an integer shown in the 'status' variable, the below code will throw an exception if any of the following is false:
            //  - if the status = 1 and outcome <> 1 then either E (lack of rights), or the request contains invalid data for the call
            //  - if outcome = 1 and errorMsg has other text than "" then the operation is deemed unsuccessful (ref - slot already booked?)
            // also throw an exception if status <> 1 (none of the calls return a status <> 1 in any circumstances), the user will be informed about any failure to connect or a timeout situation...

            if (expectedOutcomes == null) { expectedOutcomes = new[] { 1 }; }
            // An outcome that cannot be converted becomes 0, which the next condition always
            // rejects, even when 0 is listed as expected.
            var intOutcome = ConvertToInt32(outcome);
            var stringErrorMsg = errorMsg?.ToString().Trim() ?? string.Empty;
            // Example with expected {1, 3}: status 1, outcome 3 and error text "  " trims to empty
            // and passes; status 1, outcome 1 and error text "Slot booked" throws; status 2 throws
            // whatever the outcome.
            if (status != 1 || Array.IndexOf(expectedOutcomes, intOutcome) == -1 || intOutcome == 0 || stringErrorMsg != string.Empty)
            {
                // The message carries organisation, method, status, raw outcome and trimmed error
                // text, which callers such as GetSlotsForSession search.
                throw new InvalidOperationException(string.Format("EM_PACC API error, org:{0}, method:{1}, status:{2}, outcome:{3}, message:{4}", _orgContext, _currentMethod, status, outcome, stringErrorMsg));
            }

        }

        /// <summary>
        /// Swallows every conversion error, e.g. a non-numeric string or null gives 0 because
        /// defaultValue is 0.
        /// </summary>
        private static int ConvertToInt32(object obj, int defaultValue = 0)
        {
            try
            {
                return Convert.ToInt32(obj);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Every reply returned to callers, including a substituted default, is emitted under the
        /// current method label.
        /// </summary>
        protected string AsString(object data, string defaultValue = "")
        {
            var result = data?.ToString() ?? defaultValue;
            Emit(result);
            return result;
        }

        protected void Emit(string data)
        {
            try
            {
                // Handler exceptions are swallowed so a failing subscriber cannot break an API
                // call; the method label is passed with the data.
                EmitData?.Invoke(_currentMethod, data);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Accepts outcome 3 as well as 1 and returns an empty patient list when the reply is null.
        /// </summary>
        public virtual string GetChangedPatients(string lastUpdated)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start("GetChangedPatients");
                var status = (int)_api.GetChangedPatients(SessionId, lastUpdated, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome, new[] { 1, 3 });
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "<PatientMatches><PatientList /></PatientMatches>");
        }

        /// <summary>
        /// Same checks and default as GetChangedPatients, but calls GetChangedPatientsMR and times
        /// it under that label.
        /// </summary>
        public virtual string GetChangedPatientsMr(string lastUpdated)
        {
            object outcome, reply, errorMsg;
            try
            {
                Start("GetChangedPatientsMR");
                var status = (int)_api.GetChangedPatientsMR(SessionId, lastUpdated, out reply, out outcome, out errorMsg);
                CheckForException(status, errorMsg, outcome, new[] { 1, 3 });
            }
            finally
            {
                Stop();
            }

            return AsString(reply, "<PatientMatches><PatientList /></PatientMatches>");
        }

    }
}
