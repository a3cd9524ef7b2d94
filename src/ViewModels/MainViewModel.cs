/*
 * Backs a WPF window that loads a course package, serves it through a local server and shows its
 * tracking log. The constructor routes the server's xAPI statements into the tracking session and
 * starts the server without awaiting it. Uploading hands the chosen zip to the course manager. It
 * builds a launch URL from the server base URL, the extraction folder name and the entry point. It
 * then adds xAPI launch parameters, or resets SCORM 1.2 state, and navigates through
 * OnNavigateRequested. Reload reuses the stored PlayerSource, export writes course status and
 * events as CSV, and the search text filters the default view of Events.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SCORMandXapiTester.Models;
using SCORMandXapiTester.Services;
using System.Windows;
using System.Windows.Data;
using System.Text;

namespace SCORMandXapiTester.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The server is started with the course manager's ExtractedCoursesPath, so the launch URLs
        /// built on upload depend on these two agreeing on where courses live.
        /// </summary>
        private readonly CourseManager _courseManager;
        private readonly LocalServerManager _serverManager;
        private readonly TrackingSession _trackingSession;

        [ObservableProperty]
        private string _windowTitle = "TrackLab LMS";

        [ObservableProperty]
        private string _courseStatusText = "No course loaded.";

        [ObservableProperty]
        private string _loadedFileName = "";

        [ObservableProperty]
        private string _courseName = "";

        [ObservableProperty]
        private string _courseId = "";

        [ObservableProperty]
        private string _serverStatusText = "Stopped";

        /// <summary>
        /// Hex colours for the server badge: red when stopped or failed, orange while starting,
        /// green once running.
        /// </summary>
        [ObservableProperty]
        private string _serverStatusColor = "#E74C3C";

        /// <summary>True when a course is actively loaded in the session.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCourseLoaded), nameof(IsCourseNotLoaded))]
        private bool _hasCourse;

        [ObservableProperty]
        private int _selectedTabIndex;

        [ObservableProperty]
        private string _courseTypeLabel = "";

        [ObservableProperty]
        private string _playerSource = "";

        [ObservableProperty]
        private string _searchText = "";

        /// <summary>
        /// These raise change notifications through the NotifyPropertyChangedFor on _hasCourse, so
        /// bindings to them update whenever HasCourse is set.
        /// </summary>
        public bool IsCourseLoaded => HasCourse;
        public bool IsCourseNotLoaded => !HasCourse;

        /// <summary>Action triggered when the viewmodel requests navigation to a URL.</summary>
        public Action<string>? OnNavigateRequested;

        /// <summary>
        /// Exposes the session's collection, so ClearLogs and the search filter act on the same
        /// events the session records.
        /// </summary>
        public ObservableCollection<TrackingEvent> Events => _trackingSession.Events;

        public TrackingSession Tracking => _trackingSession;

        public MainViewModel(CourseManager courseManager, LocalServerManager serverManager, TrackingSession trackingSession)
        {
            _courseManager = courseManager;
            _serverManager = serverManager;
            _trackingSession = trackingSession;

            // Subscribed before the server is started below, so statements arriving as soon as it
            // runs are logged. Each becomes an xAPIStatement event that holds the raw payload.
            _serverManager.OnXapiStatementReceived += (s, payload) =>
                _trackingSession.AddEvent(new TrackingEvent { EventType = TrackingEventType.xAPIStatement, XapiPayload = payload });

            // A constructor cannot await, so the task is discarded; StartServerAsync catches
            // exceptions from StartAsync itself and reports them in the status text and a message
            // box.
            _ = StartServerAsync();
        }

        private async Task StartServerAsync()
        {
            try
            {
                ServerStatusText = "Starting...";
                ServerStatusColor = "#F39C12";
                await _serverManager.StartAsync(_courseManager.ExtractedCoursesPath);
                // BaseUrl is read only after StartAsync completes, so the status shows the address
                // the server reports once it is running.
                ServerStatusText = $"Running ({_serverManager.BaseUrl})";
                ServerStatusColor = "#5CB85C";
            }
            catch (Exception ex)
            {
                ServerStatusText = "Error starting server";
                ServerStatusColor = "#E74C3C";
                MessageBox.Show($"Could not start local server: {ex.Message}");
            }
        }

        /// <summary>
        /// The toolkit generates UploadCourseCommand from this method, with the Async suffix
        /// dropped.
        /// </summary>
        [RelayCommand]
        private async Task UploadCourseAsync()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Zip Packages (*.zip)|*.zip|All Files (*.*)|*.*",
                Title = "Select a SCORM or xAPI Zip File"
            };

            // ShowDialog returns a nullable bool, so a cancelled dialog (false or null) changes
            // nothing.
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    CourseStatusText = "Extracting...";
                    
                    // If this throws, the catch below runs before any field is set, so the
                    // previous course's details and PlayerSource stay as they were.
                    var course = await _courseManager.ExtractAndParsePackageAsync(openFileDialog.FileName);
                    
                    // This label also serves as state: ReloadCourse compares it with the enum name
                    // "xAPI" to decide whether to reset SCORM 1.2 state.
                    CourseTypeLabel = course.Type == CourseType.Unknown ? "Unknown Format" : course.Type.ToString();

                    CourseStatusText = $"Loaded: {Path.GetFileName(openFileDialog.FileName)}";
                    LoadedFileName = Path.GetFileName(openFileDialog.FileName);
                    CourseName = course.CourseName;
                    CourseId = course.CourseId;
                    HasCourse = true;

                    // Cleared before the launch, so the log and its export hold only events from
                    // this course.
                    _trackingSession.Clear();

                    string folderName = Path.GetFileName(course.BaseDirectory);
                    // For example, a BaseDirectory ending in "abc" and an EntryPoint of
                    // "story\index.html" give "{BaseUrl}/abc/story/index.html". The backslash
                    // replacement runs before the query is added, so escaped values below are not
                    // touched.
                    string fullUrl = $"{_serverManager.BaseUrl}/{folderName}/{course.EntryPoint}".Replace('\\', '/');

                    // xAPI content gets its LRS settings through the query string: an endpoint at
                    // the server's /xapi/ route, a Basic header for "test:test", and a fixed
                    // actor. Each value is percent-escaped so its own characters cannot break the
                    // query.
                    if (course.Type == CourseType.xAPI)
                    {
                        string escapedEndpoint = Uri.EscapeDataString(_serverManager.BaseUrl + "/xapi/");
                        string authText = "test:test";
                        string authBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(authText));
                        string escapedAuth = Uri.EscapeDataString($"Basic {authBase64}");
                        string escapedActor = Uri.EscapeDataString("{\"mbox\":\"mailto:tester@example.com\",\"name\":\"Tester\"}");

                        fullUrl += $"?endpoint={escapedEndpoint}&auth={escapedAuth}&actor={escapedActor}";
                        if (!string.IsNullOrEmpty(course.ActivityId))
                        {
                            fullUrl += $"&activity_id={Uri.EscapeDataString(course.ActivityId)}";
                        }
                    }
                    else
                    {
                        // Every other type, Unknown included, starts with fresh SCORM 1.2 state.
                        _trackingSession.InitializeScorm12();
                    }

                    // Stored so ReloadCourse can relaunch without re-extracting; if no view has
                    // set OnNavigateRequested, nothing navigates.
                    PlayerSource = fullUrl;
                    OnNavigateRequested?.Invoke(fullUrl);
                    SelectedTabIndex = 0;
                }
                catch (Exception ex)
                {
                    CourseStatusText = "Error loading course";
                    MessageBox.Show($"Error loading package: {ex.Message}");
                }
            }
        }

        [RelayCommand]
        private void ReloadCourse()
        {
            // An empty PlayerSource means no course has been launched yet, so reload does nothing.
            if (!string.IsNullOrEmpty(PlayerSource))
            {
                _trackingSession.Clear();
                // Every course that is not xAPI, Unknown Format included, gets SCORM 1.2 state back,
                // as on upload.
                if (CourseTypeLabel != nameof(CourseType.xAPI))
                {
                    _trackingSession.InitializeScorm12();
                }
                OnNavigateRequested?.Invoke(PlayerSource);
            }
        }

        [RelayCommand]
        private void ClearLogs()
        {
            _trackingSession.Clear();
        }

        [RelayCommand]
        private void ExportLogs()
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV File (*.csv)|*.csv",
                FileName = "tracking_log.csv"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Disposing the writer flushes the file, so the success box shows after the
                    // using block.
                    using (var writer = new StreamWriter(saveFileDialog.FileName))
                    {
                        // Every quoted field has its inner quotes doubled, so a value holding a
                        // quote (suspend_data often holds JSON) stays one CSV cell. Fields are
                        // dereferenced without a null check, unlike the search filter below.
                        static string Csv(string value) => value.Replace("\"", "\"\"");

                        writer.WriteLine("--- Course Details ---");
                        // Course details come first as label/value rows, then a blank line and the
                        // event table, so the file holds two tables one after the other.
                        writer.WriteLine($"Course Name:,\"{Csv(CourseName)}\"");
                        writer.WriteLine($"Course ID:,\"{Csv(CourseId)}\"");
                        writer.WriteLine($"Completion Status:,\"{Csv(Tracking.CompletionStatus)}\"");
                        writer.WriteLine($"Success Status:,\"{Csv(Tracking.SuccessStatus)}\"");
                        writer.WriteLine($"Score:,\"{Csv(Tracking.Score)}\"");
                        writer.WriteLine($"Total Time:,\"{Csv(Tracking.TotalTime)}\"");
                        writer.WriteLine();
                        writer.WriteLine("Timestamp,Type,Method,Param1,Param2,Result,Payload");
                        
                        foreach (var e in Events)
                        {
                            // Timestamps use the round-trip "O" format and the event type is
                            // written unquoted as its enum name. For example, a parameter of a"b
                            // is written as "a""b".
                            writer.WriteLine($"{e.Timestamp:O},{e.EventType},\"{Csv(e.ScormMethod)}\",\"{Csv(e.ScormParam1)}\",\"{Csv(e.ScormParam2)}\",\"{Csv(e.ScormResult)}\",\"{Csv(e.XapiPayload)}\"");
                        }
                    }
                    MessageBox.Show("Exported successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error exporting to CSV: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The toolkit calls this partial hook after SearchText changes, so the filter is rebuilt
        /// on every edit; blank or whitespace-only text removes it.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            // This is the default view that controls bound to Events show, so setting its Filter
            // hides rows in those controls without removing events.
            var view = CollectionViewSource.GetDefaultView(Events);
            if (string.IsNullOrWhiteSpace(value))
            {
                view.Filter = null;
                return;
            }

            view.Filter = item =>
            {
                if (item is TrackingEvent evt)
                {
                    // A null field counts as no match through the ?. and == true checks; matching
                    // ignores case.
                    return (evt.DisplayText?.Contains(value, StringComparison.OrdinalIgnoreCase) == true) ||
                           (evt.ScormMethod?.Contains(value, StringComparison.OrdinalIgnoreCase) == true) ||
                           (evt.ScormParam1?.Contains(value, StringComparison.OrdinalIgnoreCase) == true) ||
                           (evt.ScormParam2?.Contains(value, StringComparison.OrdinalIgnoreCase) == true) ||
                           (evt.XapiPayload?.Contains(value, StringComparison.OrdinalIgnoreCase) == true);
                }
                // Items that are not tracking events are hidden while a search is active.
                return false;
            };
        }

        [RelayCommand]
        private void OpenLink(string? url)
        {
            try 
            { 
                // UseShellExecute lets the operating system open the url with its default handler;
                // any failure to start ends in the message box below.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); 
            } 
            catch (Exception ex) 
            { 
                MessageBox.Show($"Could not open link: {ex.Message}"); 
            }
        }
    }
}
