/*
 * Checks the DisplayText that TrackingEvent builds for its log line. A SCORM call shows as
 * method(params) => result, and an xAPI payload is summarised as actor, verb and object, with
 * fallbacks when fields are missing or the JSON cannot be parsed.
 */
using SCORMandXapiTester.Models;
using Xunit;

namespace SCORMandXapiTester.Tests
{
    public class TrackingEventTests
    {
        /// <summary>
        /// Wraps a raw payload in an xAPI statement event and returns only its display text.
        /// </summary>
        private static string Xapi(string payload)
        {
            return new TrackingEvent { EventType = TrackingEventType.xAPIStatement, XapiPayload = payload }.DisplayText;
        }

        [Fact]
        public void ScormCallShowsMethodParametersAndResult()
        {
            var scormCall = new TrackingEvent
            {
                EventType = TrackingEventType.ScormCall,
                ScormMethod = "LMSSetValue",
                ScormParam1 = "cmi.core.lesson_status",
                ScormParam2 = "completed",
                ScormResult = "true"
            };

            Assert.Equal("SCORM: LMSSetValue('cmi.core.lesson_status', 'completed') => true", scormCall.DisplayText);
        }

        [Fact]
        public void XapiStatementShowsActorVerbAndObjectName()
        {
            // The actor name is preferred over the mbox, and the en-US display of the verb is
            // chosen over the other language. The object's en-US definition name appears in
            // quotes.
            Assert.Equal("Tester completed 'Fire Safety'", Xapi("""
                { "actor": { "name": "Tester", "mbox": "mailto:tester@example.com" },
                  "verb": { "id": "http://adlnet.gov/expapi/verbs/completed", "display": { "en-US": "completed", "de-DE": "abgeschlossen" } },
                  "object": { "id": "http://example.com/fire", "definition": { "name": { "en-US": "Fire Safety" } } } }
                """));
        }

        [Fact]
        public void XapiStatementFallsBackToMboxAndObjectId()
        {
            // Here the payload is an array holding one statement. Without a name, the mbox stands
            // in for the actor, and without a definition the object id appears unquoted.
            Assert.Equal("mailto:tester@example.com attempted http://example.com/fire", Xapi("""
                [ { "actor": { "mbox": "mailto:tester@example.com" },
                    "verb": { "display": { "en-US": "attempted" } },
                    "object": { "id": "http://example.com/fire" } } ]
                """));
        }

        [Fact]
        public void InvalidXapiJsonGivesFallbackText()
        {
            // Unparseable JSON gives a fixed message that points the user to the CSV export.
            Assert.Equal("xAPI Statement Received (Click 'Export CSV' to view raw JSON payload)", Xapi("{ broken"));
        }
    }
}
