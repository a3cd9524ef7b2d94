/*
 * Runs LocalServerManager over CourseManager's extraction folder and exercises it with a real
 * HttpClient: serving course files, the xAPI statements endpoint for POST and PUT, the about
 * resource and a CORS preflight. Received statement bodies reach subscribers through
 * OnXapiStatementReceived. Every test stops the server in a finally block, and one test checks
 * that the same instance can start again after stopping.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SCORMandXapiTester.Services;
using Xunit;

namespace SCORMandXapiTester.Tests
{
    public class LocalServerManagerTests
    {
        private readonly CourseManager _courseManager = new CourseManager();
        private readonly LocalServerManager _serverManager = new LocalServerManager();
        private readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// The bare manifest gives the fallback entry point "index.html". The URL is BaseUrl, then
        /// the extraction folder's name, then the entry point, so the server resolves paths
        /// relative to ExtractedCoursesPath.
        /// </summary>
        private async Task<string> CourseUrlAsync()
        {
            var course = await _courseManager.ExtractAndParsePackageAsync(TestHelpers.Zip(("imsmanifest.xml", "<manifest />"), ("index.html", "<p>lesson one</p>")));
            return $"{_serverManager.BaseUrl}/{Path.GetFileName(course.BaseDirectory)}/{course.EntryPoint}";
        }

        [Fact]
        public async Task ServesCourseFilesAndXapiEndpoints()
        {
            var received = new List<string>();
            // The handler is attached before StartAsync so no statement is missed.
            _serverManager.OnXapiStatementReceived += (s, body) => received.Add(body);
            await _serverManager.StartAsync(_courseManager.ExtractedCoursesPath);
            try
            {
                Assert.Equal("<p>lesson one</p>", await _http.GetStringAsync(await CourseUrlAsync()));

                string statement = "{\"verb\":{\"id\":\"http://adlnet.gov/expapi/verbs/completed\"}}";
                // For one posted statement the server is expected to answer with a JSON array
                // holding a single GUID string.
                var post = await _http.PostAsync(_serverManager.BaseUrl + "/xapi/statements", new StringContent(statement, Encoding.UTF8, "application/json"));
                post.EnsureSuccessStatusCode();
                var ids = JsonDocument.Parse(await post.Content.ReadAsStringAsync()).RootElement;
                Assert.Equal(1, ids.GetArrayLength());
                Assert.True(Guid.TryParse(ids[0].GetString(), out _));

                // PUT is expected to answer 204 with no body. Both raw bodies reach the handler
                // unchanged and in the order they were sent.
                var put = await _http.PutAsync(_serverManager.BaseUrl + "/xapi/statements", new StringContent("{}", Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
                Assert.Equal(new[] { statement, "{}" }, received);

                // The about resource is expected to list exactly one version, "1.0.3".
                var about = JsonDocument.Parse(await _http.GetStringAsync(_serverManager.BaseUrl + "/xapi/about")).RootElement;
                Assert.Equal("1.0.3", about.GetProperty("version").EnumerateArray().Single().GetString());

                // An OPTIONS request to the statements path must succeed and allow any origin,
                // which a browser needs before it sends a cross-origin POST with a JSON body.
                var preflight = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Options, _serverManager.BaseUrl + "/xapi/statements"));
                Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
                Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
            finally
            {
                await _serverManager.StopAsync();
            }
        }

        [Fact]
        public async Task StopThenStartServesAgain()
        {
            // Stop and start on the same instance, then check that files are still served.
            await _serverManager.StartAsync(_courseManager.ExtractedCoursesPath);
            await _serverManager.StopAsync();
            await _serverManager.StartAsync(_courseManager.ExtractedCoursesPath);
            try
            {
                Assert.Equal("<p>lesson one</p>", await _http.GetStringAsync(await CourseUrlAsync()));
            }
            finally
            {
                await _serverManager.StopAsync();
            }
        }
    }
}
