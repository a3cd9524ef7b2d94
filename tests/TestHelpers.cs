using System.IO.Compression;
using System.Text.Json;
using SCORMandXapiTester.Services;

namespace SCORMandXapiTester.Tests
{
    /// <summary>
    /// Builds course zips on the fly and sends SCORM calls in the JSON form the injected API uses.
    /// </summary>
    internal static class TestHelpers
    {
        public static string Zip(params (string Name, string Content)[] entries)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
            return path;
        }

        public static string Scorm(ScormInteropService service, string method, string param1 = "", string param2 = "")
        {
            return service.ProcessScormMessage(JsonSerializer.Serialize(new { Method = method, Param1 = param1, Param2 = param2 }));
        }
    }
}
