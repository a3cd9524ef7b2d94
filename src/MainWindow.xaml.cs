/*
 * Hosts a WebView2 browser that plays course content and connects the content's SCORM runtime
 * calls to ScormInteropService. The view model asks for navigation through a callback that clears
 * browsing data first. Once the browser is ready, a script injected into each new document defines
 * the SCORM 1.2 and 2004 API objects. The top frame sends each call as JSON to a host object that
 * returns the service's result synchronously, and subframes pass their calls to the top frame's
 * objects. Web messages posted by the page reach the same service, but their results are dropped.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Windows;

namespace SCORMandXapiTester
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Services.ScormInteropService _scormInteropService;
        public MainWindow(ViewModels.MainViewModel viewModel, Services.ScormInteropService scormInteropService)
        {
            InitializeComponent();
            DataContext = viewModel;
            _scormInteropService = scormInteropService;
            
            // Requests that arrive before CoreWebView2 has finished initializing are dropped
            // without notice, because the callback does nothing while it is null.
            viewModel.OnNavigateRequested = async (url) =>
            {
                if (PlayerWebView != null && PlayerWebView.CoreWebView2 != null)
                {
                    // Clear cookies and storage before navigating to ensure a fresh session every launch
                    await PlayerWebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
                    PlayerWebView.CoreWebView2.Navigate(url);
                }
            };
            
            InitializeWebViewAsync();
        }

        private async void InitializeWebViewAsync()
        {
            // The profile folder sits under the temp directory and keeps the same path on every
            // run, so clearing browsing data before navigation is what resets a session.
            var userDataFolder = Path.Combine(
                Path.GetTempPath(),
                "SCORMandXapiTester",
                "WebView2");

            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
            // CoreWebView2 stays null until this completes, which is why the navigation callback
            // checks for it.
            await PlayerWebView.EnsureCoreWebView2Async(environment);
            
            PlayerWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            
            // Both objects are placed on window because SCORM content looks for window.API (1.2)
            // or window.API_1484_11 (2004). Each method packs its arguments as method, p1 and p2,
            // using '' for any that are missing. For example, SetValue('cmi.score.raw','80')
            // becomes {Method:'SetValue',Param1:'cmi.score.raw',Param2:'80'}. Any exception is
            // reported to the content as the string 'false'.
            string scormApiScript = @"
(function() {
    function makeScorm12Api(impl) {
        return {
            LMSInitialize:    function(p)     { return impl('LMSInitialize', p, ''); },
            LMSFinish:        function(p)     { return impl('LMSFinish', p, ''); },
            LMSGetValue:      function(p)     { return impl('LMSGetValue', p, ''); },
            LMSSetValue:      function(p1,p2) { return impl('LMSSetValue', p1, p2); },
            LMSCommit:        function(p)     { return impl('LMSCommit', p, ''); },
            LMSGetLastError:  function()      { return impl('LMSGetLastError', '', ''); },
            LMSGetErrorString:function(p)     { return impl('LMSGetErrorString', p, ''); },
            LMSGetDiagnostic: function(p)     { return impl('LMSGetDiagnostic', p, ''); }
        };
    }

    function makeScorm2004Api(impl) {
        return {
            Initialize:    function(p)     { return impl('Initialize', p, ''); },
            Terminate:     function(p)     { return impl('Terminate', p, ''); },
            GetValue:      function(p)     { return impl('GetValue', p, ''); },
            SetValue:      function(p1,p2) { return impl('SetValue', p1, p2); },
            Commit:        function(p)     { return impl('Commit', p, ''); },
            GetLastError:  function()      { return impl('GetLastError', '', ''); },
            GetErrorString:function(p)     { return impl('GetErrorString', p, ''); },
            GetDiagnostic: function(p)     { return impl('GetDiagnostic', p, ''); },
            version: '1.0'
        };
    }

    try {
        if (window === window.top) {
            // === TOP FRAME: Use C# HostObject (sync proxy works here) ===
            function hostImpl(method, p1, p2) {
                try {
                    var msg = JSON.stringify({Method: method, Param1: p1, Param2: p2});
                    return window.chrome.webview.hostObjects.sync.scormInterop.ProcessScormMessage(msg);
                } catch(e) {
                    return 'false';
                }
            }
            window.API        = makeScorm12Api(hostImpl);
            window.API_1484_11 = makeScorm2004Api(hostImpl);
        } else {
            // === SUBFRAME: Delegate up to window.top (avoids HostObject iframe bug) ===
            function topImpl(method, p1, p2) {
                try {
                    var topApi12   = window.top.API;
                    var topApi2004 = window.top.API_1484_11;
                    // Resolve via correct API then call
                    var scormMap = {
                        'LMSInitialize':'LMSInitialize','LMSFinish':'LMSFinish',
                        'LMSGetValue':'LMSGetValue','LMSSetValue':'LMSSetValue',
                        'LMSCommit':'LMSCommit','LMSGetLastError':'LMSGetLastError',
                        'LMSGetErrorString':'LMSGetErrorString','LMSGetDiagnostic':'LMSGetDiagnostic'
                    };
                    if (scormMap[method] && topApi12 && topApi12[method]) {
                        if (p2 !== '') return topApi12[method](p1, p2);
                        return topApi12[method](p1);
                    }
                    if (topApi2004 && topApi2004[method]) {
                        if (p2 !== '') return topApi2004[method](p1, p2);
                        return topApi2004[method](p1);
                    }
                    return 'false';
                } catch(e) {
                    return 'false';
                }
            }
            window.API        = makeScorm12Api(topImpl);
            window.API_1484_11 = makeScorm2004Api(topImpl);
        }
    } catch(e) {}
})();
        ";
            // The script runs in every document created after this point, including iframes. In
            // the top frame, it reaches the host object registered below under the name
            // scormInterop.
            await PlayerWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(scormApiScript);


            
            // Add Bridge for different JS messages
            PlayerWebView.CoreWebView2.AddHostObjectToScript("scormInterop", new ScormHostObject(_scormInteropService));
        }

        /// <summary>
        /// Handles messages sent with chrome.webview.postMessage. The injected script posts none,
        /// so only page code reaches this path. Empty messages are skipped, and the service's
        /// return value is dropped.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var message = e.TryGetWebMessageAsString();
            if (!string.IsNullOrEmpty(message))
            {
                _scormInteropService.ProcessScormMessage(message);
            }
        }
    }

    // Class exposed to JS
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class ScormHostObject
    {
        private readonly Services.ScormInteropService _scormInteropService;
        public ScormHostObject(Services.ScormInteropService scormInteropService) 
        {
            _scormInteropService = scormInteropService;
        }

        /// <summary>
        /// The top-frame script calls this through hostObjects.sync, so the page's SCORM call
        /// blocks until it returns, and the returned string becomes the API method's result.
        /// </summary>
        public string ProcessScormMessage(string messageJson)
        {
            return _scormInteropService.ProcessScormMessage(messageJson);
        }
    }
}
