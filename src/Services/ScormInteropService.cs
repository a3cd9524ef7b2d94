/*
 * Answers SCORM runtime calls that arrive as JSON text and records each one in the shared
 * TrackingSession. ProcessScormMessage deserializes the message, ProcessCommand produces the
 * string the SCORM API returns, and the call is then logged with its result as a ScormCall event.
 * Data values live in the session's ScormVariables, which both this class and the session read.
 */
using System.Text.Json;
using SCORMandXapiTester.Models;

namespace SCORMandXapiTester.Services
{
    /// <summary>
    /// Expected shape, matched case-insensitively: method, param1 and param2, e.g.
    /// {"method":"SetValue","param1":"cmi.score.raw","param2":"80"}.
    /// </summary>
    public class ScormMessage
    {
        public string Method { get; set; } = string.Empty;
        public string Param1 { get; set; } = string.Empty;
        public string Param2 { get; set; } = string.Empty;
    }

    public class ScormInteropService
    {
        private readonly TrackingSession _trackingSession;

        public ScormInteropService(TrackingSession trackingSession)
        {
            _trackingSession = trackingSession;
        }

        public string ProcessScormMessage(string messageJson)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var msg = JsonSerializer.Deserialize<ScormMessage>(messageJson, options);

                // A JSON null yields no message and returns false without logging anything.
                // Malformed JSON, and a null param1 on GetValue or SetValue, throw and also return
                // false unlogged.
                if (msg == null) return "false";

                // The command runs before logging so the event records its real result. It also
                // means a SetValue has already reached ScormVariables when the session updates its
                // statistics.
                string result = ProcessCommand(msg);

                // Log event
                _trackingSession.AddEvent(new TrackingEvent
                {
                    EventType = TrackingEventType.ScormCall,
                    ScormMethod = msg.Method,
                    ScormParam1 = msg.Param1,
                    ScormParam2 = msg.Param2,
                    ScormResult = result
                });

                return result;
            }
            catch
            {
                return "false";
            }
        }

        private string ProcessCommand(ScormMessage message)
        {
            // SCORM 1.2 names (with the LMS prefix) and 2004 names share each branch. A null or
            // unknown method returns false but is still logged.
            switch (message.Method)
            {
                case "LMSInitialize":
                case "Initialize":
                    return "true";

                case "LMSFinish":
                case "Terminate":
                    return "true";

                case "LMSGetValue":
                case "GetValue":
                    // A key that was never set returns an empty string, not an error code.
                    if (_trackingSession.ScormVariables.TryGetValue(message.Param1, out var val))
                    {
                        return val;
                    }
                    return string.Empty;

                case "LMSSetValue":
                case "SetValue":
                    // Stores any key and value without checks, overwriting any earlier value for
                    // that key.
                    _trackingSession.ScormVariables[message.Param1] = message.Param2;
                    return "true";

                case "LMSCommit":
                case "Commit":
                    return "true";

                case "LMSGetLastError":
                case "GetLastError":
                    // No error is ever recorded, so the code returned is always 0.
                    return "0";

                case "LMSGetErrorString":
                case "GetErrorString":
                    return "No Error";

                case "GetDiagnostic":
                case "LMSGetDiagnostic":
                    return "No Error";

                default:
                    return "false";
            }
        }
    }
}
