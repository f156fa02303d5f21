/*
 * Checks how ClinicalSystem turns a request URL into a call on its adapter, using a DispatchProxy
 * that records the method name and arguments in place of a real adapter. Routing tests compare the
 * text the call returns with the expected call. For calls whose result is not a string, they
 * compare the recorder's LastCall instead. A second ClinicalSystem over a proxy with only
 * IClinicalSystemAdapter shows the fallback to calls without headers. The assembly attribute in
 * this file makes every test in the Edge.Tests assembly run one after another.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using ClinicalSystemWrapper;
using Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Edge.Tests
{
    /// <summary>
    /// Joins the four adapter interfaces so a single proxy can serve every route.
    /// </summary>
    public interface IFullAdapter : IClinicalSystemAdapter, IClinicalSystemAdapter2, IAppointmentAdapter, IAppointmentAdapter2
    {
    }

    /// <summary>
    /// Answers every adapter call with its name and arguments, e.g. "GetSlot(7,2020-01-02,h)", and keeps the last.
    /// </summary>
    public class Recorder : DispatchProxy
    {
        public string LastCall { get; private set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // Headers print as h and null arguments as null, which keeps expected strings short,
            // e.g. GetSlot(7,null,h).
            var text = string.Join(",", args.Select(a => a is NameValueCollection ? "h" : a?.ToString() ?? "null"));
            LastCall = $"{targetMethod.Name}({text})";
            // Any call not typed string gets null back.
            return targetMethod.ReturnType == typeof(string) ? LastCall : null;
        }

        /// <summary>
        /// DispatchProxy.Create builds a type that derives from Recorder and implements T.
        /// </summary>
        public static T Create<T>() where T : class => Create<T, Recorder>();
    }

    public class RoutingTests
    {
        private readonly IFullAdapter _recorder = Recorder.Create<IFullAdapter>();
        private readonly ClinicalSystem _full;
        private readonly ClinicalSystem _plain = new ClinicalSystem(Recorder.Create<IClinicalSystemAdapter>());
        private readonly NameValueCollection _headers = new NameValueCollection();

        public RoutingTests()
        {
            // Set in the constructor because a field initializer cannot read another instance
            // field such as _recorder.
            _full = new ClinicalSystem(_recorder);
        }

        /// <summary>
        /// The cases show that a leading slash is optional and that the resource name is matched
        /// regardless of case. They also show that _summary defaults to true and that a Slot query
        /// without a date passes null.
        /// </summary>
        [Theory]
        [InlineData("metadata", "GetMetadata(h)")]
        [InlineData("/Session", "GetCurrentSession(h)")]
        [InlineData("Patient?identifier=9434765919", "FindPatientByIdentifier(9434765919,h)")]
        [InlineData("patient?birthdate=1980-03-07", "FindPatientByBirthDate(1980-03-07,h)")]
        [InlineData("Patient?family=Lee&given=Ann", "FindPatientByName(Lee,Ann,h)")]
        [InlineData("Patient?_lastUpdated=2020-05-09", "GetChangedPatients(2020-05-09,True,h)")]
        [InlineData("Patient?_lastUpdated=2020-05-09&_summary=false", "GetChangedPatients(2020-05-09,False,h)")]
        [InlineData("/Patient/12", "GetPatientDemographics(12,h)")]
        [InlineData("Patient/12/$everything", "GetPatientRecord(12,h)")]
        [InlineData("Organization/5", "GetOrganisation(5,h)")]
        [InlineData("Practitioner/3", "GetUser(3,h)")]
        [InlineData("Location/4", "GetLocation(4,h)")]
        [InlineData("ValueSet/slotType", "GetValueSet(slotType,h)")]
        [InlineData("Binary/12.ABC", "GetAttachment(12.ABC,h)")]
        [InlineData("Schedule?date=2020-01-02", "GetSchedule(2020-01-02,h)")]
        [InlineData("Slot?schedule=7&date=2020-01-02", "GetSlot(7,2020-01-02,h)")]
        [InlineData("Slot?schedule=7", "GetSlot(7,null,h)")]
        [InlineData("Appointment?schedule=7&date=2020-01-02", "GetAppointment(7,2020-01-02,h)")]
        [InlineData("Appointment?patient=12", "GetAppointments(12,h)")]
        public void GetRoutesEachUrlFormToItsAdapterCall(string url, string expected)
        {
            Assert.Equal(expected, _full.Get(url, _headers));
        }

        [Fact]
        public void AdaptersWithoutHeaderOverloadsGetThePlainCalls()
        {
            // A property read shows up as its getter, get_Metadata; the proxy with only
            // IClinicalSystemAdapter refuses Schedule with NotSupportedException.
            Assert.Equal("get_Metadata()", _plain.Get("metadata", _headers));
            Assert.Equal("FindPatientByName(Lee,Ann)", _plain.Get("Patient?family=Lee&given=Ann", _headers));
            Assert.Equal("GetPatientRecord(12)", _plain.Get("Patient/12/$everything", _headers));
            Assert.Throws<NotSupportedException>(() => _plain.Get("Schedule?date=2020-01-02", _headers));
        }

        [Fact]
        public void PostAndPutRouteToBookingAndFiling()
        {
            Assert.Equal("PostAppointment({},h)", _full.Post("Appointment", "{}", _headers));
            // These two only expect null, which the recorder gives for any call not typed string,
            // so the route taken is not checked here.
            Assert.Null(_full.Post("Slot", "{}", _headers));
            Assert.Null(_full.Post("Patient/12", "{}", _headers));
            _full.Put("Patient/12", "{}", _headers);
            // The proxy is a Recorder, so this cast reaches the last call made by Put.
            Assert.Equal("AddToPatientRecord(12,{},PUT,h)", ((Recorder)(object)_recorder).LastCall);
            Assert.Throws<ArgumentException>(() => _full.Put("Slot", "{}", _headers));
        }

        [Theory]
        [InlineData("Observation/1")]
        [InlineData("Patient")]
        [InlineData("Patient/12/$other")]
        [InlineData("Schedule")]
        public void UnknownUrlsGiveArgumentExceptionNamingTheUrl(string url)
        {
            var e = Assert.Throws<ArgumentException>(() => _full.Get(url, _headers));
            Assert.Contains(url, e.Message);
        }
    }
}
