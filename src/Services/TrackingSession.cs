/*
 * Keeps the state of one test session for display: the list of tracking events, the SCORM data
 * values and four summary fields bound through change notifications. AddEvent is the entry point
 * for new events. It appends on the WPF dispatcher thread, then derives the summary from SCORM
 * SetValue calls or from the verbs and results in xAPI statements. FormatDuration turns ISO 8601
 * or TimeSpan text into a short readable time. Clear resets everything, and InitializeScorm12
 * seeds starting values for SCORM 1.2 courses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SCORMandXapiTester.Models;

namespace SCORMandXapiTester.Services
{
    public partial class TrackingSession : ObservableObject
    {
        public ObservableCollection<TrackingEvent> Events { get; } = new ObservableCollection<TrackingEvent>();
        /// <summary>
        /// ScormInteropService reads and writes this directly on its calling thread, whereas Events
        /// only changes through the dispatcher.
        /// </summary>
        public Dictionary<string, string> ScormVariables { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The toolkit's source generator creates a public CompletionStatus property from this
        /// field that raises change notifications. The three fields below work the same way.
        /// </summary>
        [ObservableProperty]
        private string _completionStatus = "unknown";

        [ObservableProperty]
        private string _successStatus = "unknown";

        [ObservableProperty]
        private string _score = "unknown";

        [ObservableProperty]
        private string _totalTime = "00:00:00";

        public void AddEvent(TrackingEvent trackingEvent)
        {
            // Invoke blocks the caller until the add and the statistics update have run on the UI
            // thread, so a caller on another thread returns only after the change is applied.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Events.Add(trackingEvent);
                UpdateStats(trackingEvent);
            });
        }

        private void UpdateStats(TrackingEvent te)
        {
            if (te.EventType == TrackingEventType.ScormCall)
            {
                // SCORM 1.2 and 2004 SetValue calls
                if (te.ScormMethod == "LMSSetValue" || te.ScormMethod == "SetValue")
                {
                    // SCORM 1.2 and 2004 keys feed the same field. A 1.2 lesson_status such as
                    // passed is stored as the completion status exactly as given.
                    if (te.ScormParam1 == "cmi.core.lesson_status" || te.ScormParam1 == "cmi.completion_status")
                    {
                        CompletionStatus = te.ScormParam2;
                    }
                    if (te.ScormParam1 == "cmi.success_status")
                    {
                        SuccessStatus = te.ScormParam2;
                    }
                    if (te.ScormParam1 == "cmi.core.score.raw" || te.ScormParam1 == "cmi.score.raw")
                    {
                        Score = te.ScormParam2;
                    }
                    // Session time replaces the shown total instead of adding to it.
                    if (te.ScormParam1 == "cmi.core.session_time" || te.ScormParam1 == "cmi.session_time")
                    {
                        TotalTime = FormatDuration(te.ScormParam2);
                    }
                }
            }
            else if (te.EventType == TrackingEventType.xAPIStatement)
            {
                // Parse xAPI JSON for interactions
                try
                {
                    // A parse error, or a value of the wrong JSON type in any statement, ends
                    // processing in the empty catch below. Fields already set by earlier
                    // statements in the batch keep their new values.
                    using var doc = JsonDocument.Parse(te.XapiPayload);
                    var root = doc.RootElement;

                    // Statements in a batch are applied in order, so the last one to set a field
                    // wins. An empty array or a root of any other kind changes nothing.
                    if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                    {
                        foreach (var stmt in root.EnumerateArray())
                        {
                            ProcessXapiStatementForStats(stmt);
                        }
                    }
                    else if (root.ValueKind == JsonValueKind.Object)
                    {
                        ProcessXapiStatementForStats(root);
                    }
                }
                catch { }
            }
        }

        private void ProcessXapiStatementForStats(JsonElement stmt)
        {
            if (stmt.TryGetProperty("verb", out var verb) && verb.TryGetProperty("id", out var idEl))
            {
                string id = idEl.GetString() ?? "";
                // These are suffix matches on the verb id, so any id ending in passed or failed
                // also marks the course completed. The three checks run independently.
                if (id.EndsWith("completed")) CompletionStatus = "completed";
                if (id.EndsWith("passed")) { SuccessStatus = "passed"; CompletionStatus = "completed"; }
                if (id.EndsWith("failed")) { SuccessStatus = "failed"; CompletionStatus = "completed"; }
            }

            if (stmt.TryGetProperty("result", out var result))
            {
                if (result.TryGetProperty("score", out var score) && score.TryGetProperty("raw", out var raw))
                {
                    // The number is reformatted with the current culture: 85 gives 85, and 0.5
                    // gives 0.5 or 0,5 depending on the culture.
                    Score = raw.GetDouble().ToString();
                }
                if (result.TryGetProperty("duration", out var duration))
                {
                    TotalTime = FormatDuration(duration.GetString() ?? "");
                }
            }
        }

        private string FormatDuration(string? input)
        {
            // Empty input keeps the value already shown.
            if (string.IsNullOrWhiteSpace(input)) return TotalTime;

            TimeSpan ts;
            try
            {
                // Text starting with P is read as an ISO 8601 duration, e.g. PT1H5M3S. Anything
                // else is tried as TimeSpan syntax, e.g. 00:02:07. Text that neither accepts is
                // shown unchanged.
                if (input.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                {
                    ts = XmlConvert.ToTimeSpan(input);
                }
                else if (!TimeSpan.TryParse(input, out ts))
                {
                    return input;
                }
            }
            catch
            {
                return input;
            }

            // Whole hours keep counting past a day, so PT26H gives 26h 0m 0s. PT90M gives 1h 30m
            // 0s, PT2M7S gives 2m 7s, and fractions of a second are dropped.
            if (ts.TotalHours >= 1)
            {
                return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
            }
            if (ts.TotalMinutes >= 1)
            {
                return $"{ts.Minutes}m {ts.Seconds}s";
            }
            return $"{ts.Seconds}s";
        }

        /// <summary>
        /// Resets the same values the field initializers set, on the dispatcher thread like
        /// AddEvent.
        /// </summary>
        public void Clear()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Events.Clear();
                ScormVariables.Clear();
                CompletionStatus = "unknown";
                SuccessStatus = "unknown";
                Score = "unknown";
                TotalTime = "00:00:00";
            });
        }

        /// <summary>
        /// Sets only these keys and leaves any others in place. Nothing is seeded for SCORM 2004,
        /// so its GetValue calls return empty until a value is set.
        /// </summary>
        public void InitializeScorm12()
        {
            ScormVariables["cmi.core.student_id"] = "testuser";
            ScormVariables["cmi.core.student_name"] = "User, Test";
            ScormVariables["cmi.core.lesson_status"] = "not attempted";
            ScormVariables["cmi.core.lesson_location"] = "";
            ScormVariables["cmi.suspend_data"] = "";
            ScormVariables["cmi.core.score.raw"] = "";
            ScormVariables["cmi.core.score.max"] = "100";
            ScormVariables["cmi.core.score.min"] = "0";
        }
    }
}
