/*
 * Checks the summary figures TrackingSession keeps (CompletionStatus, SuccessStatus, Score and
 * TotalTime) as they are derived from SCORM SetValue calls and from xAPI statements. SCORM calls
 * go through ScormInteropService, while xAPI payloads arrive either as events added directly or as
 * posts to a running LocalServerManager. Clear must return every figure to its initial text.
 */
using System.Text;
using SCORMandXapiTester.Models;
using SCORMandXapiTester.Services;
using Xunit;

namespace SCORMandXapiTester.Tests
{
    public class TrackingSessionTests
    {
        private readonly TrackingSession _trackingSession = new TrackingSession();
        private readonly ScormInteropService _service;

        public TrackingSessionTests()
        {
            _service = new ScormInteropService(_trackingSession);
        }

        [Fact]
        public void ScormSetValueUpdatesFigures()
        {
            // Both the SCORM 1.2 lesson_status and the 2004 completion_status feed
            // CompletionStatus, and the latest call wins: "incomplete" and then "completed".
            TestHelpers.Scorm(_service, "LMSSetValue", "cmi.core.lesson_status", "incomplete");
            Assert.Equal("incomplete", _trackingSession.CompletionStatus);
            TestHelpers.Scorm(_service, "SetValue", "cmi.completion_status", "completed");
            TestHelpers.Scorm(_service, "SetValue", "cmi.success_status", "passed");
            TestHelpers.Scorm(_service, "LMSSetValue", "cmi.core.score.raw", "88");
            // The ISO 8601 duration PT1H5M3S is expected as "1h 5m 3s".
            TestHelpers.Scorm(_service, "SetValue", "cmi.session_time", "PT1H5M3S");

            Assert.Equal("completed", _trackingSession.CompletionStatus);
            Assert.Equal("passed", _trackingSession.SuccessStatus);
            Assert.Equal("88", _trackingSession.Score);
            Assert.Equal("1h 5m 3s", _trackingSession.TotalTime);
        }

        [Fact]
        public void SessionTimeTextIsFormattedOrShownAsIs()
        {
            // The SCORM 1.2 form 00:02:07 becomes "2m 7s", dropping the zero hours. Text that
            // parses as neither format is shown unchanged.
            TestHelpers.Scorm(_service, "LMSSetValue", "cmi.core.session_time", "00:02:07");
            Assert.Equal("2m 7s", _trackingSession.TotalTime);
            TestHelpers.Scorm(_service, "LMSSetValue", "cmi.core.session_time", "about two minutes");
            Assert.Equal("about two minutes", _trackingSession.TotalTime);
        }

        [Fact]
        public async Task XapiBatchPostedToServerUpdatesFigures()
        {
            var courseManager = new CourseManager();
            var serverManager = new LocalServerManager();
            // Wired as MainViewModel wires it.
            serverManager.OnXapiStatementReceived += (s, payload) =>
                _trackingSession.AddEvent(new TrackingEvent { EventType = TrackingEventType.xAPIStatement, XapiPayload = payload });
            await serverManager.StartAsync(courseManager.ExtractedCoursesPath);
            try
            {
                // Both statements arrive in one POST body, so the session gets a single event. The
                // figures still come from both statements: completed sets completion, passed sets
                // success, raw 85 gives "85" and PT2M7S gives "2m 7s".
                string batch = """
                    [
                      { "verb": { "id": "http://adlnet.gov/expapi/verbs/completed" } },
                      { "verb": { "id": "http://adlnet.gov/expapi/verbs/passed" },
                        "result": { "score": { "raw": 85 }, "duration": "PT2M7S" } }
                    ]
                    """;
                using var http = new HttpClient();
                var response = await http.PostAsync(serverManager.BaseUrl + "/xapi/statements", new StringContent(batch, Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
            }
            finally
            {
                await serverManager.StopAsync();
            }

            Assert.Single(_trackingSession.Events);
            Assert.Equal("completed", _trackingSession.CompletionStatus);
            Assert.Equal("passed", _trackingSession.SuccessStatus);
            Assert.Equal("85", _trackingSession.Score);
            Assert.Equal("2m 7s", _trackingSession.TotalTime);
        }

        [Fact]
        public void FailedVerbForcesCompletion()
        {
            // A failed verb alone is expected to set SuccessStatus to "failed" and also to mark
            // the course completed.
            _trackingSession.AddEvent(new TrackingEvent
            {
                EventType = TrackingEventType.xAPIStatement,
                XapiPayload = "{ \"verb\": { \"id\": \"http://adlnet.gov/expapi/verbs/failed\" } }"
            });

            Assert.Equal("failed", _trackingSession.SuccessStatus);
            Assert.Equal("completed", _trackingSession.CompletionStatus);
        }

        [Fact]
        public void ClearResetsEventsVariablesAndFigures()
        {
            _trackingSession.InitializeScorm12();
            TestHelpers.Scorm(_service, "LMSSetValue", "cmi.core.score.raw", "70");
            TestHelpers.Scorm(_service, "LMSSetValue", "cmi.core.lesson_status", "failed");
            TestHelpers.Scorm(_service, "LMSSetValue", "cmi.core.session_time", "00:01:00");

            // After figures and variables have been set, Clear empties the events and SCORM
            // variables and resets the figures to "unknown" and "00:00:00".
            _trackingSession.Clear();

            Assert.Empty(_trackingSession.Events);
            Assert.Empty(_trackingSession.ScormVariables);
            Assert.Equal("unknown", _trackingSession.CompletionStatus);
            Assert.Equal("unknown", _trackingSession.SuccessStatus);
            Assert.Equal("unknown", _trackingSession.Score);
            Assert.Equal("00:00:00", _trackingSession.TotalTime);
        }
    }
}
