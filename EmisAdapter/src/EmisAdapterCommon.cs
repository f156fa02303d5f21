/*
 * Adapts requests from a subscriber onto the Emis API and converts the raw Emis responses to and
 * from the subscriber's format through an IEmisXmlConverter. Most operations pass their work to
 * Execute, which times the call and hands it to ExecInLoggedInSession. That method creates,
 * initialises and logs on the API on first use, stores the current user and organisation in
 * ApiSession, and retries once after a fresh logon when the session has expired. Each explicitly
 * implemented method that takes headers first calls ConnectionSettings.CheckHeaders and then runs
 * the matching operation. Derived classes supply Initialise and share EmisApi, ApiSession,
 * SystemMetadata and OrgId with this base.
 */
using System;
using System.Collections.Specialized;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Common;

namespace EmisAdapter
{
    /// <summary>
    /// This class is a shim between the Subscriber and the Clinical System.
    /// It is called by Subscriber/Adapter and calls out to the Clinical System.
    /// </summary>
    public abstract class EmisAdapterCommon: IClinicalSystemAdapter, IClinicalSystemAdapter2, IAppointmentAdapter, IAppointmentAdapter2
    {
        private const string SupplierIdBelmeTor = "00000000-0000-0000-0000-000000000000";
        protected const string SupplierId = SupplierIdBelmeTor;

        /// <summary>
        /// Backing field for XmlConverter. It is assigned only through the property setter, so
        /// every converter stored here has ClinicalSystemAdapter pointing back at this adapter.
        /// </summary>
        private       IEmisXmlConverter _xmlConverter;

        /// <summary>
        /// Built unopened in the constructor. InitializeApi calls Create, the derived Initialise
        /// and Logon on it the first time any call needs a logged-on session.
        /// </summary>
        protected Emis          EmisApi;
        /// <summary>
        /// Holds the logged-on user, the organisation and its converted form, as filled in by
        /// InitializeAndLogon. Later calls such as GetOrganisation, GetUser, GetLocation and
        /// BookAppointment read from it.
        /// </summary>
        protected EmisSession   ApiSession;
        protected ClinicalSystemMetadata SystemMetadata;

        /// <summary>
        /// Every date sent to the Emis API is formatted with this pattern. A parsed date of 25
        /// March 1980 is sent as "25/03/1980".
        /// </summary>
        private const string DateFormat = "dd/MM/yyyy";

        /// <summary>
        /// The connection string is split into key/value settings. ConnectionSettings receives
        /// ResetApi and ResetConverter as callbacks, so it can drop the session or rebuild the
        /// converter later.
        /// </summary>
        protected EmisAdapterCommon(IEmisXmlConverter dataConverter, string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            ConnectionSettings = new ConnectionSettings(builder, ResetApi, ResetConverter);

            // TryCreate3 takes the converter by ref and may replace the one passed in. If the
            // result is still null, the next line falls back to a PassThroughXmlConverter.
            EmisJsonConverter.TryCreate3(ConnectionSettings, ref dataConverter);

            XmlConverter = dataConverter ?? new PassThroughXmlConverter();

            XmlConverter.ClinicalSystemAdapter = this;

            ApiSession = new EmisSession();
            SystemMetadata = new ClinicalSystemMetadata();
            // Nothing is contacted here. The API is created and logged on lazily by
            // InitializeAndLogon, once User, Password and any derived settings are available.
            EmisApi = new Emis(); // wait to create api to get the credentials and OrgId

            Utils.AsClinicalSystemProfile(Assembly.GetExecutingAssembly().GetName(), "Emis");
        }
        //====================================
        //
        // Clinical system specific Configuration
        //
        public     ConnectionSettings ConnectionSettings { get; private set; }
        /// <summary>
        /// The getter is private, so callers can swap the converter but never read it. The setter
        /// links any non-null converter back to this adapter, and ResetConverter relies on this
        /// when it assigns a new converter.
        /// </summary>
        public    IEmisXmlConverter XmlConverter
        {
            private get { return _xmlConverter; }
            set
            {
                _xmlConverter = value;
                if (_xmlConverter != null)
                {
                    _xmlConverter.ClinicalSystemAdapter = this;
                }
            }
        }

        /// <summary>
        /// A value above zero is returned by GetCurrentPatient without querying Emis. Zero, the
        /// default, or a negative value means ask the API instead.
        /// </summary>
        public int CurrentPatientIdOverride { private get; set; }

        /// <summary>
        /// Write-only credentials. They must be set before the first call, because Logon throws
        /// InvalidOperationException when either one is null or empty.
        /// </summary>
        public string User { private get; set; }
        public string Password { private get; set; }

        /// <summary>
        /// Passed to Timers.Initialise, together with the call's context name, each time Execute
        /// runs.
        /// </summary>
        protected string OrgId { get; set; }

        //====================================
        // From IClinicalSystemAdapter
        //
        // Configuration
        //
        protected abstract void Initialise();

        /// <summary>
        /// Folder that WriteXmlToFile writes into. The file name is appended after a backslash.
        /// </summary>
        public string LogDir { get; set; }
        public bool   LogJson { get; set; }
        /// <summary>
        /// When true, GetPatientRecord also fetches the patient's demographics and passes them to
        /// the converter with the medical record.
        /// </summary>
        public bool   AddressFix { get; set; }


        public event LoginDetails RequestLoginDetails;

        /// <summary>
        /// Returns at once when already logged on. This is what ends the nested calls: the
        /// ExecInLoggedInSession calls below run InitializeAndLogon again, and by then the state is
        /// LoggedOn. Otherwise it sets the API up and logs on, then loads the current user and
        /// organisation into ApiSession.
        /// </summary>
        private void InitializeAndLogon()
        {
            if (EmisApi.State == ApiState.LoggedOn) return;  // already logged on

            InitializeApi();

            // Logon only runs when Initialise leaves the state at Initialized. This check turns a
            // skipped or failed logon into an error before ExecInLoggedInSession calls back into
            // InitializeAndLogon, which would otherwise run InitializeApi again without end.
            if (EmisApi.State != ApiState.LoggedOn) throw new ApplicationException("API not logged on");
        
            // The user must be stored before any later booking, because BookAppointment passes
            // ApiSession.CurrentUserId to Emis.
            string ourUserInRole = ExecInLoggedInSession(EmisApi.GetCurrentUser);
            ApiSession.SetCurrentUser(ourUserInRole);
        
            string ourOrg = ExecInLoggedInSession(EmisApi.GetOrganisation);
            // SetOrganisation must run before the next line, since ToOrganization converts the
            // ThisOrganisation value it stores.
            ApiSession.SetOrganisation(ourOrg);
            ApiSession.ThisOrganisationAsFhir = XmlConverter.ToOrganization(ApiSession.ThisOrganisation);
        }

        /// <summary>
        /// Steps run in a fixed order: culture check, Create, the derived Initialise, then Logon.
        /// Logon happens only if Initialise leaves the state at Initialized, which lets a derived
        /// class take over or skip the logon.
        /// </summary>
        private void InitializeApi()
        {
            // Requests format dates as dd/MM/yyyy, and later DateTime.Parse calls use the current
            // thread culture. A thread with any culture other than en-GB stops here, before the
            // API is created.
            if (!Thread.CurrentThread.CurrentCulture.Equals(new CultureInfo("en-GB")))
                throw new Exception("EMISWeb 4.8.0.0000 does not recognise dates in dd/MM/yyyy format unless culture is en-GB ");

            EmisApi.Create();

            Initialise();        // Specialist class initialises

            if (EmisApi.State == ApiState.Initialized)
                Logon(User, Password);  // Specialist should logon
        }

        /// <summary>
        /// Checks the User and Password properties before calling EmisApi.Logon. The
        /// InvalidOperationException thrown for missing credentials does not carry the
        /// session-expired text, so ExecInLoggedInSession rethrows it rather than retrying.
        /// </summary>
        private void Logon(string user, string password)
        {
            if (string.IsNullOrEmpty(User) || string.IsNullOrEmpty(Password))
            {
                throw new InvalidOperationException("Cannot connect to EMIS, user credentials required");
            }

            EmisApi.Logon(user, password);
        }

        /// <summary>
        /// Clears the cached session and the API state, then builds a new converter.
        /// ConnectionSettings can trigger this through the callback given in the constructor.
        /// </summary>
        protected void ResetApi()
        {
            ApiSession.Reset();
            EmisApi.Reset();

            ResetConverter();
        }

        private void ResetConverter()
        {
            // Assigning through the property sets the back-reference. The organisation is then
            // converted again with the new converter, so ThisOrganisationAsFhir matches the active
            // converter.
            XmlConverter = EmisJsonConverter.Create(ConnectionSettings);
            XmlConverter.ClinicalSystemAdapter = this;
            ApiSession.ThisOrganisationAsFhir = XmlConverter.ToOrganization(ApiSession.ThisOrganisation);
        }

        protected void WriteXmlToFile(string functionName, string emisXml)
        {
            // The name is built from the function name, the UTC time to the second and a running
            // counter. Two writes from the same function within one second still get different
            // files, for example GetX.<yyyyMMdd>.<HHmmss>.0.xml and then .1.xml.
            File.WriteAllText($"{LogDir}\\{functionName}.{DateTime.Now.ToUniversalTime():yyyyMMdd.HHmmss}.{_filenameCounter++}.xml", emisXml);
        }

        /// <summary>
        /// Call EmisApi after checking Api has been initialised and logged on.
        /// If we get an error due to logon expiring then sod the results and retry once.
        /// </summary>
        private T ExecInLoggedInSession<T>(Func<T> f)
        {
            // InitializeAndLogon sits inside the try. An InvalidOperationException raised while
            // logging on is checked by the same message test below.
            try
            {
                InitializeAndLogon();
                return f();
            }
            catch (InvalidOperationException e)
            {
                // Only the Emis session-expired message leads to a retry. Every other
                // InvalidOperationException, and every other exception type, goes to the caller
                // unchanged.
                if (!e.Message.Contains("The Session has expired or is not valid. A new Logon must be performed"))
                    throw;

                // logon explicitly as will not be auto cloned from Subscriber->Adapter->Emis 
                Logon(User, Password);
                // The retry happens once. If f fails again, the exception leaves this method,
                // since the catch block does not guard its own body.
                return f();
            }
        }

        /// <summary>
        /// Execute a method in the derived adapter, log execution time
        /// </summary>
        private T Execute<T>(string context, Func<T> f)
        {
            try
            {
                // Timing starts before the logon, so the measured time includes any first-time
                // setup or retry done by ExecInLoggedInSession.
                Timers.Initialise(OrgId, context);
                return ExecInLoggedInSession(f);
            }
            finally
            {
                // Placed in finally so the elapsed time is logged for both successful and failed
                // calls.
                Timers.LogElapsed(true);
            }
        }

        //====================================
        //
        // Get the Clinical System's metadata
        //
        public string Metadata => Execute<string>("Metadata", 
                                                          () => XmlConverter.FromMetadata(SystemMetadata));
        /// <summary>
        /// All explicit IClinicalSystemAdapter2 and IAppointmentAdapter2 members follow this
        /// pattern: headers are validated by ConnectionSettings first, then the header-less public
        /// member does the work.
        /// </summary>
        string IClinicalSystemAdapter2.GetMetadata(NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return Metadata;
        }
        //====================================
        //
        // Get the Clinical System's current session data: Login and Organisation and 
        //
        public string CurrentSession => Execute<string>("CurrentSession", 
                                                        () => {
                                                                 // GetCurrentPatient returns 0 when no patient is
                                                                 // open or the lookup fails, so the session then
                                                                 // reports "0" as CurrentPatientId rather than
                                                                 // failing.
                                                                 ApiSession.CurrentPatientId = GetCurrentPatient().ToString("D"); 
                                                                 return XmlConverter.FromSession(ApiSession); 
                                                              });
        string IClinicalSystemAdapter2.GetCurrentSession(NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return CurrentSession;
        }

        //====================================
        //
        // Get the State and Name of an organisation.
        // Used by get patient 
        //
        // Inputs:    Id of organisation to match or provide null to match all
        //
        // Outputs:   (FHIR.Organisation) Identifier, State and Name of the matching organisation
        public string GetOrganisation(string identifier) => Execute("GetOrganisation",
                                                                     () =>
                                                                    {
                                                                        // Only the logged-on organisation can be returned.
                                                                        // Any identifier that is not equal to
                                                                        // ApiSession.OrganisationId throws.
                                                                        if (identifier != ApiSession.OrganisationId)
                                                                        {
                                                                            throw new ArgumentException("The provided identifier does not match the current organisation");
                                                                        }

                                                                        return XmlConverter.FromOrganisation(ApiSession.ThisOrganisation);
                                                                    });

        string IClinicalSystemAdapter2.GetOrganisation(string identifier, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetOrganisation(identifier);
        }


        //====================================
        //
        // Get a Clinician by NationalCode or key
        //
        // Inputs:    NationalCode or pipe delimited string of UserId, FamilyName, Prefix, Qualifications
        //              Caching: only asked for unique Ids
        //
        // Outputs:   (FHIR.Practitioner) Ids, Name, Gender and Role of matching clinician
        public string GetUser(string identifier) => Execute("GetUser", () => 
                                                            XmlConverter.FromUser(ApiSession.GetPractitioner(identifier, throwIfNotFound: false)));
        /// <summary>
        /// throwIfNotFound is false, so an unknown identifier yields whatever GetPractitioner
        /// returns for a missing entry, and FromUser converts that instead of the call throwing.
        /// </summary>
        string IClinicalSystemAdapter2.GetUser(string identifier, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetUser(identifier);
        }

        //====================================
        //
        // Get a location along with details
        //
        // Inputs:    id of a Location
        //              Caching: only asked once for each organistion.location id, when answered by Scheduling from GetByScheduleIdentifier
        //
        // Outputs:   (FHIR.OrgLocation) Details of the matching location
        public string GetLocation(string identifier)=> Execute("GetLocation", () => 
                                                                XmlConverter.FromLocation(ApiSession.GetLocation(identifier)));

        string IClinicalSystemAdapter2.GetLocation(string identifier, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetLocation(identifier);
        }

        //====================================
        //
        // Get identifying information of the FHIR.Patient matching a NationalCode, file must be marked as registered.
        //
        // Inputs:
        //    (string) Nhs number
        //
        // Outputs:
        //    (FHIR.Bundle) All matching numbers with Names and Demographics
        public string FindPatientByIdentifier(string identifier) => Execute("FindPatientByIdentifier",
                                                                            () =>
                                                                            {
                                                                                // Null and empty values are rejected inside the
                                                                                // lambda. The check therefore runs after logon, and
                                                                                // its exception is still timed by Execute.
                                                                                if (string.IsNullOrEmpty(identifier))
                                                                                {
                                                                                    throw new ArgumentException("A patient NHS number was not provided to FindPatient");
                                                                                }

                                                                                // checkNhsNumber makes DoGetMatchedPatient pass a
                                                                                // space-free copy of the number to the converter for
                                                                                // matching. The search sent to Emis still uses the
                                                                                // number as given.
                                                                                return DoGetMatchedPatient(identifier, checkNhsNumber: true);
                                                                            });
        string IClinicalSystemAdapter2.FindPatientByIdentifier(string identifier, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return FindPatientByIdentifier(identifier);
        }

        public string FindPatientByBirthDate(string birthdate) => Execute("FindPatientByBirthDate",
                                                                          () =>
                                                                          {
                                                                              if (string.IsNullOrEmpty(birthdate))
                                                                              {
                                                                                  throw new ArgumentException("A patient birth date was not provided to FindPatient");
                                                                              }

                                                                              // Parsed with the thread culture, then reformatted
                                                                              // for Emis. An input of "1980-03-25" becomes
                                                                              // "25/03/1980". An unparseable value throws
                                                                              // FormatException.
                                                                              string searchString = DateTime.Parse(birthdate).ToString(DateFormat);
                                                                              return DoGetMatchedPatient(searchString);
                                                                          });
        string IClinicalSystemAdapter2.FindPatientByBirthDate(string birthdate, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return FindPatientByBirthDate(birthdate);
        }

        public string FindPatientByName(string surname, string forenames) => Execute("FindPatientByName",
                                                                                     () =>
                                                                                     {
                                                                                         // At least one of the two names must be non-empty.
                                                                                         if (string.IsNullOrEmpty(surname) && string.IsNullOrEmpty(forenames))
                                                                                         {
                                                                                             throw new ArgumentException("A patient name was not provided to FindPatient");
                                                                                         }

                                                                                         // The space is added and then trimmed, so one
                                                                                         // missing part leaves no stray space. Forenames
                                                                                         // "Jane" and surname "Smith" give "Jane Smith",
                                                                                         // while only surname "Smith" gives "Smith".
                                                                                         string searchString = $"{forenames} {surname}".Trim();
                                                                                         return DoGetMatchedPatient(searchString);
                                                                                     });
        string IClinicalSystemAdapter2.FindPatientByName(string surname, string forenames, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return FindPatientByName(surname, forenames);
        }


        private string DoGetMatchedPatient(string searchString, bool checkNhsNumber = false)
        {
            // The string is only built for NHS number searches: "123 456 7890" becomes
            // "1234567890". Other searches pass null, and a null searchString stays null through
            // the ?. operator.
            string checkstr = checkNhsNumber ? searchString?.Replace(" ", string.Empty) : null;

            string result = EmisApi.GetMatchedPatient(searchString);

            return XmlConverter.FromMatchedPatients(result, checkstr);
        }

        //====================================
        //
        // A type conforming to the resource type must include a single resoure of the specified type
        //
        //-----FHIR.Patient-----
        // adapter must cache patient, app will always ask for demographics
        //
        // Input: id of patient
        //
        public string GetPatientDemographics(string patientId) => Execute("GetPatientDemographics",
                                                                            () =>
                                                                            {
                                                                                // Throws ArgumentException for non-numeric, zero or
                                                                                // negative ids before any Emis call is made.
                                                                                int fhirPatientId = PatientIdAsInteger(patientId);

                                                                                string emisXml = EmisApi.GetPatientDemographics(fhirPatientId);
                                                                                return XmlConverter.FromMedicalRecord(emisXml, ApiSession, null);
                                                                            });
        string IClinicalSystemAdapter2.GetPatientDemographics(string patientId, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetPatientDemographics(patientId);
        }

        //-----FHIR.Patient-----
        // adapter must not cache files, app will always ask for full record
        //
        public string GetPatientRecord(string patientId) => Execute("GetPatientRecord",
                                                                    () =>
                                                                    {
                                                                        string addressExtension = null;

                                                                        // With AddressFix on, each record request makes two
                                                                        // Emis calls: the demographics first, then the full
                                                                        // record. The demographics XML goes to the converter
                                                                        // as the third argument, which is otherwise null.
                                                                        if (AddressFix)
                                                                        {
                                                                            addressExtension = EmisApi.GetPatientDemographics(PatientIdAsInteger(patientId));
                                                                        }

                                                                        int fhirPatientId = PatientIdAsInteger(patientId);
                                                                        string emisXml = EmisApi.GetMedicalRecord(fhirPatientId);
                                                                        return XmlConverter.FromMedicalRecord(emisXml, ApiSession, addressExtension);
                                                                    });

        //-----FHIR.Binary-----
        public string GetAttachment(string binaryId) => Execute("GetAttachment",
                                                                () =>
                                                                {
                                                                    // The binary id encodes both the patient and the
                                                                    // attachment: index 0 holds the patient id and index
                                                                    // 1 the attachment guid.
                                                                    string[] split = Utils.DecodePatientAndId(binaryId);
                                                                    string guid = split[1];
                                                                    string fhirPatientId = split[0];

                                                                    if (string.IsNullOrEmpty(fhirPatientId))
                                                                    {
                                                                        // this should never happen
                                                                        throw new ArgumentException("Patient ID not provided");
                                                                    }

                                                                    try
                                                                    {
                                                                        string result = EmisApi.GetAttachment(PatientIdAsInteger(fhirPatientId), guid);
                                                                        // Only the "filedata" content of the Emis response
                                                                        // is wrapped, together with the original binaryId,
                                                                        // into the returned JSON.
                                                                        string filedataContent = result.Content("filedata");
                                                                        return Utils.BinaryJson(binaryId, filedataContent);
                                                                    }
                                                                    catch (InvalidOperationException fileNotFound)
                                                                    {
                                                                        // An InvalidOperationException carrying a
                                                                        // null-reference message is reported as an unknown
                                                                        // identifier. Any other one, including a session
                                                                        // expiry, is rethrown, and the session-expired case
                                                                        // then reaches the retry in ExecInLoggedInSession.
                                                                        if (fileNotFound.Message.Contains("Object reference not set to an instance of an object"))
                                                                        {
                                                                            throw new ArgumentException("The provided identifier was not found");
                                                                        }

                                                                        throw;
                                                                    }
                                                                });
        string IClinicalSystemAdapter2.GetPatientRecord(string patientId, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);

            return GetPatientRecord(patientId);
        }

        string IClinicalSystemAdapter2.GetAttachment(string binaryId, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetAttachment(binaryId);
        }


        public void AddToPatientRecord(string patientId, string data, string operation = null)
        {
            // Null or empty data returns before Execute, so no logon, timing or Emis call takes
            // place.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            _ = Execute("AddToPatientRecord",
                        () =>
                        {
                            int fhirPatientId = PatientIdAsInteger(patientId);

                            // Converts the incoming data into an Emis filing document on behalf of
                            // the logged-on user. The operation value is passed through to the
                            // converter unchanged.
                            string nextRecordFormat = XmlConverter.ToMedicalRecord(ApiSession.CurrentUser, data, operation);
                            EmisApi.FileRecord(fhirPatientId, nextRecordFormat);

                            // Execute needs a Func<T> result, so a typed null is returned and then
                            // discarded by the caller.
                            return (string)null;  // success
                        });
        }

        void IClinicalSystemAdapter2.AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            AddToPatientRecord(patientId, data, operation);
        }

        /// <summary>
        /// Increases by one on each WriteXmlToFile call and is never reset, so file names within
        /// the same second stay distinct.
        /// </summary>
        private int _filenameCounter = 0;

        //====================================
        //
        // helpers
        //
        private static int PatientIdAsInteger(string patientId)
        {
            int id;
            // Only positive 32-bit integers pass. "42" gives 42, while "0", "-5", "abc" and null
            // all throw ArgumentException.
            if (!int.TryParse(patientId, out id) || id <= 0)
                throw new ArgumentException($"{patientId} is not a valid patient identifier");

            return id;
        }

        private int GetCurrentPatient()
        {
            if (CurrentPatientIdOverride > 0)  // first check if was provided in config
            {
                return CurrentPatientIdOverride;
            }

            // Any exception from the Emis call is swallowed and turned into 0. Callers therefore
            // cannot tell "no current patient" from a failed lookup.
            try
            {
                // Keep this as it is the clinical system returning IDs for its benefit, not our metadata identified IDs
                return EmisApi.GetCurrentPatientId();
            }
            catch // patients only care about current login
            {
                return 0;
            }
        }

        //====================================
        //
        // Implementation of ecpectations of appontment workflow, returning a schedule that 
        // matches the encounters call and a scheduleId that can be interpretted to give an availability
        //
        #region  Appointments

        public string GetValueSet(string identifier)
        {
            // Only the "slotType" value set is supported. Any other identifier, or an empty one,
            // returns an empty string without logging on or calling Emis.
            if (string.IsNullOrEmpty(identifier) || identifier != "slotType")
                return string.Empty;

            // Today's date serves as both the start and the end of the configuration range
            // requested from Emis.
            var date = DateUtils.ToDefaultDateString(DateTime.Now);
            return Execute("GetValueSet",
                           () => XmlConverter.FromAppointmentSlotTypeList(EmisApi.GetAppointmentConfiguration(date, date)));
        }

        string IClinicalSystemAdapter2.GetValueSet(string identifier, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetValueSet(identifier);
        }

        // Take a date when the user can make appointments. Clinical systems may cache
        // 
        // Returns a Bundle of Schedules that have an Availability extension 
        public string GetSchedule(string date) => Execute("GetSchedule",
                                                          () =>
                                                          {
                                                              // Call system's api to get all availability (in a list of sessions)
                                                              DateTime searchDay = DateTime.Parse(date);
                                                              // Uses ExecInLoggedInSession rather than Execute, so
                                                              // this nested call does not start a second timing
                                                              // context inside GetSchedule's.
                                                              string sessions = GetAppointmentSessionsForDate(searchDay);

                                                              // Cache the result so the availability exention can be 
                                                              // quickly created in GetSlots.
                                                              ScheduleParams.MakeCache(sessions);

                                                              // Return a bundle, the Availability is in a schedule.Extension
                                                              return XmlConverter.ScheduleFromAppointmentSessionList(sessions, searchDay);
                                                          });

        string IAppointmentAdapter2.GetSchedule(string date, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetSchedule(date);
        }

        // Get an unbooked slot asked for against an availability
        //
        // Takes a Schedule.Id and optionally Specific date to search on 
        // Returns the next booked appointment unbooked slot and the duration of the session as a slot  
        public string GetSlot(string scheduleId, string date) => Execute("GetSlot",
                                                                         () =>
                                                                         {
                                                                             // A null date means the schedule came from an
                                                                             // earlier GetSchedule, so its cached sessions are
                                                                             // used. With a date, sessions for that day are
                                                                             // fetched again, and the schedule id is resolved
                                                                             // against them.
                                                                             if (date == null)
                                                                             {
                                                                                 return GetSlotUsingCachedSessions(scheduleId);
                                                                             }

                                                                             return GetSlotUsingSessionCall(scheduleId, date);
                                                                         });

        string IAppointmentAdapter2.GetSlot(string scheduleId, string date, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetSlot(scheduleId, date);
        }

        private string GetSlotUsingCachedSessions(string scheduleId)
        {
            ScheduleInfo scheduleParams = ScheduleParams.GetItem(scheduleId);
            return DoGetSlot(scheduleParams);
        }

        private string GetSlotUsingSessionCall(string scheduleId, string date)
        {
            string sessions = GetAppointmentSessionsForDate(DateTime.Parse(date));
            // Passing the freshly fetched sessions lets the schedule id resolve without depending
            // on the cache built by GetSchedule.
            ScheduleInfo scheduleParams = ScheduleParams.GetItem(scheduleId, sessions);
            return DoGetSlot(scheduleParams);
        }

        private string DoGetSlot(ScheduleInfo scheduleParams)
        {
            // The schedule's Id must be the numeric Emis appointment session id. A non-numeric Id
            // throws FormatException here.
            int appointmentSessionId = int.Parse(scheduleParams.Id);
            string slotsForSession = GetSlotsForSession(appointmentSessionId);

            return XmlConverter.SlotFromSlotList(slotsForSession, scheduleParams);
        }

        //====================================
        //
        // Takes a patientId and returns the next 90 days of booked dates if any exist
        //
        public string GetAppointments(string patientId, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);

            // The window runs from midnight today to the same time 90 days later, and both dates
            // are formatted by DateUtils.
            var fromDate = DateTime.Today;
            var toDate = fromDate.AddDays(90);
            return DoGetAppointmentsForPatient(patientId, DateUtils.ToDefaultDateString(fromDate), DateUtils.ToDefaultDateString(toDate));
        }

        /// <summary>
        /// Public, and runs without a header check. Header validation happens only in
        /// GetAppointments.
        /// </summary>
        public string DoGetAppointmentsForPatient(string patientId, string startDate, string endDate)
            => Execute("GetAppointments",
                       () => XmlConverter.FromPatientAppointments(EmisApi.GetPatientAppointments(patientId, startDate, endDate), patientId));

        // Get an appontment for the chosen encounter
        //
        // Takes a Schedule.Id and optionally Specific date to search on
        // Returns the booked Appointment with the next/nearby OPEN slot for the sessions type 
        public string GetAppointment(string scheduleId, string date) => Execute("GetAppointment",
                                                                                 () =>
                                                                                 {
                                                                                     if (date == null)
                                                                                     {
                                                                                         return GetAppointmentUsingCachedSessions(scheduleId);
                                                                                     }

                                                                                     return GetAppointmentUsingSessionCall(scheduleId, date);
                                                                                 });
        string IAppointmentAdapter2.GetAppointment(string scheduleId, string date, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            return GetAppointment(scheduleId, date);
        }

        /// <summary>
        /// Relies on ScheduleParams having been filled by an earlier GetSchedule call.
        /// </summary>
        public string GetAppointmentUsingCachedSessions(string scheduleId)
        {
            ScheduleInfo availabilityParams = ScheduleParams.GetItem(scheduleId);
            return DoGetAppointment(availabilityParams);
        }

        private string GetAppointmentUsingSessionCall(string encounterIdParamStr, string date)
        {
            DateTime requestedDate = DateTime.Parse(date);

            string sessions = GetAppointmentSessionsForDate(requestedDate);
            ScheduleInfo availabilityParams = ScheduleParams.GetItem(encounterIdParamStr, sessions);
            return DoGetAppointment(availabilityParams);
        }

        private string DoGetAppointment(ScheduleInfo availabilityParams)
        {
            int appointmentSessionId = int.Parse(availabilityParams.Id);
            string slotsForSession = GetSlotsForSession(appointmentSessionId);

            // Reads the same session slots as DoGetSlot. Only the converter call differs: it
            // builds an Appointment instead of a Slot.
            return XmlConverter.AppointmentFromSlotList(slotsForSession, availabilityParams);
        }

        // -------  Emis API Calls

        //
        // Returns the raw Emis response that should describe the appointment Availability for date searched on
        public string GetAppointmentSessionsForDate(DateTime date) => ExecInLoggedInSession(
                                                                                           () => EmisApi.GetAppointmentSessions(date.ToString(DateFormat)));

        //
        // Returns the raw Emis response that should descibe the slots for the session identified by appointmentSessionId
        public string GetSlotsForSession(int appointmentSessionId) => ExecInLoggedInSession(
                                                                                           () => EmisApi.GetSlotsForSession(appointmentSessionId));

        public void PostSlot(string data)
        {
            // location, role, type, station
            AppointmentParams appointmentParams;
            // The converter's return value is ignored here. Only the AppointmentParams it fills
            // through the out parameter are used.
            XmlConverter.GetAppointmentInfo(data, out appointmentParams);
            ChangeSlotType(appointmentParams);
        }

        void IAppointmentAdapter2.PostSlot(string data, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);
            PostSlot(data);
        }

        /// <summary>
        /// Timed under the "PostSlot" context. SlotIdAsInt, the slot type and the description are
        /// sent to Emis together, and the null result is discarded.
        /// </summary>
        public void ChangeSlotType(AppointmentParams appointmentParams) => Execute("PostSlot", 
                                                                             () =>
                                                                             {
                                                                                 EmisApi.SetSlotType(appointmentParams.SlotIdAsInt,
                                                                                                     appointmentParams.SlotType,
                                                                                                     appointmentParams.SlotDescription);
                                                                                 return (string)null;
                                                                             });

        public void PostAppointment(string data)
        {
            // The appointment id is dropped. Only the interface overload that takes headers uses
            // it, to set a Location header.
            DoPostAppointment(data, out _);
        }

        private string DoPostAppointment(string data, out string appointmentId)
        {
            AppointmentParams appointmentParams;
            string operationOutcome = XmlConverter.GetAppointmentInfo(data, out appointmentParams);
            // The slot id is taken as the appointment id before deciding whether to cancel or
            // book, so it is set in both cases.
            appointmentId = appointmentParams.SlotId;

            if (appointmentParams.IsCancelled)
            {
                // CancelAppointment always returns null, so a cancellation yields a null outcome.
                // The headers overload then adds no Location header.
                return CancelAppointment(appointmentParams);
            }

            // The booking's return value is discarded. What the caller receives is the outcome
            // produced by GetAppointmentInfo when it parsed the data.
            BookAppointment(appointmentParams);
            return operationOutcome;
        }

        string IAppointmentAdapter2.PostAppointment(string data, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);

            string appointmentId;
            string operationOutcome = DoPostAppointment(data, out appointmentId);
            // A null outcome (a cancellation) or a null header collection returns null without
            // touching headers.
            if (operationOutcome == null || headers == null)
            {
                return null;
            }

            UpdateHeaderForAppointment(appointmentId, headers);
            return operationOutcome;
        }

        private static void UpdateHeaderForAppointment(string appointmentId, NameValueCollection headers)
        {
            if (!string.IsNullOrEmpty(appointmentId))
            {
                // Results are passed back by changing the caller's header collection. An
                // appointment id of "123" adds Location "/Appointment/123/_history/0".
                headers.Add("Location", $"/Appointment/{appointmentId}/_history/0");
            }
        }

        /// <summary>
        /// Books on behalf of the logged-on user, whose id InitializeAndLogon placed in ApiSession.
        /// The raw Emis result is returned.
        /// </summary>
        public string BookAppointment(AppointmentParams appointmentParams) => Execute("PostAppointment", 
                                                                                ()=> EmisApi.BookAppointment(appointmentParams.PatientId, appointmentParams.SlotIdAsInt, appointmentParams.AppointmentReason, ApiSession.CurrentUserId));

        /// <summary>
        /// Shares the "PostAppointment" timing context with BookAppointment. The null return lets
        /// it serve as the outcome for a cancellation.
        /// </summary>
        public string CancelAppointment(AppointmentParams appointmentParams) => Execute("PostAppointment", 
                                                                                   () =>
                                                                                   {
                                                                                       EmisApi.CancelAppointment(appointmentParams.PatientId, appointmentParams.SlotIdAsInt);
                                                                                       return (string)null;
                                                                                   });

        public string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers)
        {
            ConnectionSettings.CheckHeaders(headers);

            return Execute("GetChangedPatients",
                            () =>
                            {
                                if (string.IsNullOrEmpty(lastUpdated))
                                {
                                    throw new ArgumentException("A date was not provided to get changed patienta");
                                }

                                // Parsed with the thread culture and sent as dd/MM/yyyy. An input
                                // of "2020-01-31" becomes "31/01/2020".
                                string searchDate = DateTime.Parse(lastUpdated).ToString(DateFormat);

                                // demographicsOnly chooses between the two Emis change queries.
                                // Both results go through the same matched-patient conversion,
                                // with no NHS number filter.
                                string result = demographicsOnly ?
                                    EmisApi.GetChangedPatients(searchDate)
                                  : EmisApi.GetChangedPatientsMr(searchDate);

                                return XmlConverter.FromMatchedPatients(result, null);
                            });

        }
        #endregion   // Appointments
    }
}
