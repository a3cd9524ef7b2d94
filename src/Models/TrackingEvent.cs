/*
 * Records one tracking event, either a SCORM API call with its method, two parameters and result,
 * or a raw xAPI payload string, and builds a one-line summary of it for display. SCORM summaries
 * are assembled directly from the stored fields. xAPI summaries parse the JSON on each read and
 * reduce it to actor, verb and object.
 */
using System;
using System.Text.Json;

namespace SCORMandXapiTester.Models
{
    public enum TrackingEventType
    {
        ScormCall,
        xAPIStatement
    }

    public class TrackingEvent
    {
        public TrackingEventType EventType { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;

        // SCORM fields
        public string ScormMethod { get; set; } = string.Empty;
        public string ScormParam1 { get; set; } = string.Empty;
        public string ScormParam2 { get; set; } = string.Empty;
        public string ScormResult { get; set; } = string.Empty;

        // xAPI fields
        public string XapiPayload { get; set; } = string.Empty;

        /// <summary>
        /// Computed on every read and never cached, so a changed XapiPayload shows up the next time
        /// the text is read.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (EventType == TrackingEventType.ScormCall)
                {
                    return $"SCORM: {ScormMethod}('{ScormParam1}', '{ScormParam2}') => {ScormResult}";
                }
                else
                {
                    try
                    {
                        // Invalid JSON throws here and lands in the catch below. So do an empty
                        // array, a root that is not an object, and a name or display value that is
                        // not a string.
                        using var doc = JsonDocument.Parse(XapiPayload);
                        var root = doc.RootElement;

                        // If it's an array, take the first statement
                        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                        {
                            // Only the first statement of a batch is summarised, and the others
                            // leave no trace in the text.
                            root = root[0];
                        }

                        string actorDisplay = "Unknown Actor";
                        string verbDisplay = "did something with";
                        string objectDisplay = "Unknown Object";

                        // The actor's name is preferred over its mbox, and the mbox string is
                        // shown exactly as given.
                        if (root.TryGetProperty("actor", out var actor))
                        {
                            if (actor.TryGetProperty("name", out var name))
                                actorDisplay = name.GetString() ?? actorDisplay;
                            else if (actor.TryGetProperty("mbox", out var mbox))
                                actorDisplay = mbox.GetString() ?? actorDisplay;
                        }

                        if (root.TryGetProperty("verb", out var verb) && verb.TryGetProperty("display", out var display))
                        {
                            // Example: a display of {"en-US": "completed"} gives completed. With
                            // several languages, only the first one listed is used, whatever it
                            // is.
                            foreach (var prop in display.EnumerateObject())
                            {
                                verbDisplay = prop.Value.GetString() ?? verbDisplay;
                                break; // Take the first language available
                            }
                        }

                        if (root.TryGetProperty("object", out var obj))
                        {
                            // A definition name takes priority over the id and is wrapped in
                            // single quotes, so a name of Quiz 1 shows as 'Quiz 1'. A bare id is
                            // shown unquoted.
                            if (obj.TryGetProperty("definition", out var def) && def.TryGetProperty("name", out var objName))
                            {
                                foreach (var prop in objName.EnumerateObject())
                                {
                                    objectDisplay = "'" + prop.Value.GetString() + "'";
                                    break;
                                }
                            }
                            else if (obj.TryGetProperty("id", out var objId))
                            {
                                objectDisplay = objId.GetString() ?? objectDisplay;
                            }
                        }

                        // Example: actor name Learner, verb completed and object name Quiz 1 give
                        // Learner completed 'Quiz 1'. Any missing part keeps its placeholder text.
                        return $"{actorDisplay} {verbDisplay} {objectDisplay}";
                    }
                    catch
                    {
                        return "xAPI Statement Received (Click 'Export CSV' to view raw JSON payload)";
                    }
                }
            }
        }
    }
}
