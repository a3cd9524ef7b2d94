/*
 * Sends SCORM calls to ScormInteropService as JSON messages through TestHelpers.Scorm, with a
 * TrackingSession shared between the service and the test. The tests check the string each call
 * returns ("true", "false" or a value) and the ScormCall events the session records. Each test
 * gets a new session, because xUnit builds a new class instance per test.
 */
using SCORMandXapiTester.Models;
using SCORMandXapiTester.Services;
using Xunit;

namespace SCORMandXapiTester.Tests
{
    public class ScormInteropServiceTests
    {
        private readonly TrackingSession _trackingSession = new TrackingSession();
        private readonly ScormInteropService _service;

        public ScormInteropServiceTests()
        {
            _service = new ScormInteropService(_trackingSession);
        }

        [Fact]
        public void Scorm12SessionAnswersSeededValuesAndLogsEveryCall()
        {
            // Seeding puts values such as the student name in place before the course asks for
            // them.
            _trackingSession.InitializeScorm12();

            Assert.Equal("true", TestHelpers.Scorm(_service, "LMSInitialize"));
            Assert.Equal("User, Test", TestHelpers.Scorm(_service, "LMSGetValue", "cmi.core.student_name"));
            Assert.Equal("true", TestHelpers.Scorm(_service, "LMSSetValue", "cmi.suspend_data", "{\"page\":3}"));
            Assert.Equal("{\"page\":3}", TestHelpers.Scorm(_service, "LMSGetValue", "cmi.suspend_data"));

            // Each of the four calls, initialize included, becomes one event holding the method,
            // the first parameter and the returned text.
            Assert.Equal(4, _trackingSession.Events.Count);
            var last = _trackingSession.Events[3];
            Assert.Equal(TrackingEventType.ScormCall, last.EventType);
            Assert.Equal("LMSGetValue", last.ScormMethod);
            Assert.Equal("cmi.suspend_data", last.ScormParam1);
            Assert.Equal("{\"page\":3}", last.ScormResult);
        }

        [Fact]
        public void Scorm2004NamesRoundTrip()
        {
            // No initialize call is made here. SCORM 2004 names set and read values directly, and
            // an element never set reads back as an empty string.
            Assert.Equal("true", TestHelpers.Scorm(_service, "SetValue", "cmi.location", "slide-7"));
            Assert.Equal("slide-7", TestHelpers.Scorm(_service, "GetValue", "cmi.location"));
            Assert.Equal(string.Empty, TestHelpers.Scorm(_service, "GetValue", "cmi.entry"));
        }

        [Fact]
        public void UnknownMethodIsLoggedButBadJsonIsNot()
        {
            // An unrecognised method still returns "false" and is logged. Text that is not valid
            // JSON returns "false" and adds no event.
            Assert.Equal("false", TestHelpers.Scorm(_service, "LMSLaunch", "x"));
            var logged = Assert.Single(_trackingSession.Events);
            Assert.Equal("LMSLaunch", logged.ScormMethod);
            Assert.Equal("false", logged.ScormResult);

            Assert.Equal("false", _service.ProcessScormMessage("{not json"));
            Assert.Single(_trackingSession.Events);
        }
    }
}
