/*
 * Unpacks a course zip into a new folder of its own under the temporary directory and works out
 * what kind of course it is and which file launches it. ExtractAndParsePackageAsync extracts first
 * and then inspects the extracted root. A tincan.xml makes it an xAPI course, read by
 * ParseTinCanXml. Otherwise an imsmanifest.xml is read by ParseImsManifest, which chooses between
 * SCORM 1.2 and 2004 and uses GetFirstIdentifierRef to walk the item tree for the launch resource.
 * Both parsers return fixed defaults instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SCORMandXapiTester.Services
{
    public enum CourseType
    {
        Unknown,
        Scorm12,
        Scorm2004,
        xAPI
    }

    public class CourseManager
    {
        public string ExtractedCoursesPath { get; }

        public CourseManager()
        {
            // All extractions share this root, for example <temp>\SCORMandXapiTester\Extracted,
            // and each one gets its own subfolder under it.
            ExtractedCoursesPath = Path.Combine(Path.GetTempPath(), "SCORMandXapiTester", "Extracted");
        }

        public async Task<CourseInfo> ExtractAndParsePackageAsync(string zipFilePath)
        {
            if (!Directory.Exists(ExtractedCoursesPath))
                Directory.CreateDirectory(ExtractedCoursesPath);

            // The 32-character hex GUID gives every import a fresh, empty folder. Importing the
            // same zip twice therefore never collides with an earlier extraction.
            string extractId = Guid.NewGuid().ToString("N");
            string courseDir = Path.Combine(ExtractedCoursesPath, extractId);
            Directory.CreateDirectory(courseDir);

            // Errors from a missing or corrupt zip are not caught here and reach the caller, after
            // the empty course folder has already been created.
            ZipFile.ExtractToDirectory(zipFilePath, courseDir);

            var courseInfo = new CourseInfo { BaseDirectory = courseDir };

            string tincanPath = Path.Combine(courseDir, "tincan.xml");
            string imsmanifestPath = Path.Combine(courseDir, "imsmanifest.xml");

            // Only the top level of the extracted folder is checked, and tincan.xml wins when both
            // files are present. With neither file, this method sets only BaseDirectory on the
            // returned CourseInfo.
            if (File.Exists(tincanPath))
            {
                courseInfo.Type = CourseType.xAPI;
                var (entry, activityId, title) = ParseTinCanXml(tincanPath);
                courseInfo.EntryPoint = entry;
                courseInfo.ActivityId = activityId;
                courseInfo.CourseId = activityId; // Use ActivityID as The CourseId for xAPI courses
                courseInfo.CourseName = title;
            }
            else if (File.Exists(imsmanifestPath))
            {
                var (typeResult, entry, courseId, title) = ParseImsManifest(imsmanifestPath);
                courseInfo.Type = typeResult;
                courseInfo.EntryPoint = entry;
                courseInfo.CourseId = courseId;
                courseInfo.CourseName = title;
            }

            return courseInfo;
        }

        private (string entry, string activityId, string title) ParseTinCanXml(string path)
        {
            try
            {
                var doc = XDocument.Load(path);
                // Only the first activity in the tincan namespace is used. Elements in any other
                // namespace are not found, so the defaults below apply.
                var activity = doc.Root?
                    .Element(XName.Get("activities", "http://projecttincan.com/tincan.xsd"))?
                    .Elements(XName.Get("activity", "http://projecttincan.com/tincan.xsd"))
                    .FirstOrDefault();

                string launch = activity?.Element(XName.Get("launch", "http://projecttincan.com/tincan.xsd"))?.Value;
                string id = activity?.Attribute("id")?.Value;
                string name = activity?.Element(XName.Get("name", "http://projecttincan.com/tincan.xsd"))?.Value;

                // The launch value is treated as a path relative to the course folder and defaults
                // to index.html.
                return (launch ?? "index.html", id ?? "", name ?? "Unknown xAPI Course");
            }
            catch
            {
                return ("index.html", "", "Unknown xAPI Course");
            }
        }

        /// <summary>
        /// Any schemaversion that contains "2004", or "CAM 1.3" as 2004 2nd Edition writes it, counts
        /// as SCORM 2004. Anything else, including a missing metadata element, counts as SCORM 1.2.
        /// </summary>
        private (CourseType type, string entry, string courseId, string title) ParseImsManifest(string path)
        {
            try
            {
                var doc = XDocument.Load(path);
                XNamespace ns = doc.Root?.GetDefaultNamespace() ?? "";

                // Example: a schemaversion of 2004 4th Edition becomes Scorm2004, while 1.2 keeps
                // the Scorm12 value set just below.
                var version = doc.Root?.Element(ns + "metadata")?.Element(ns + "schemaversion")?.Value;
                var type = CourseType.Scorm12;
                if (version != null && (version.Contains("2004") || version.Contains("CAM 1.3")))
                {
                    type = CourseType.Scorm2004;
                }

                // Get default organization
                var organizations = doc.Root?.Element(ns + "organizations");
                string defaultOrgId = organizations?.Attribute("default")?.Value;
                // If the default attribute names no existing organization, this yields null. The
                // title and id then fall back to their defaults, and the entry becomes index.html.
                var organization = defaultOrgId != null
                    ? organizations?.Elements(ns + "organization").FirstOrDefault(o => o.Attribute("identifier")?.Value == defaultOrgId)
                    : organizations?.Elements(ns + "organization").FirstOrDefault();

                string title = organization?.Element(ns + "title")?.Value ?? "Unknown SCORM Course";
                string courseId = organization?.Attribute("identifier")?.Value ?? "";

                // Get first item identifierref
                string firstItemRef = GetFirstIdentifierRef(organization, ns);

                if (firstItemRef != null)
                {
                    // The item's identifierref is matched against resource identifiers. An
                    // unmatched reference, or a resource without an href, falls through to
                    // index.html.
                    var resource = doc.Root?.Element(ns + "resources")?.Elements(ns + "resource")
                        .FirstOrDefault(r => r.Attribute("identifier")?.Value == firstItemRef);

                    // The href is returned as written: relative to the course folder and with any
                    // query string kept.
                    string href = resource?.Attribute("href")?.Value;
                    if (!string.IsNullOrEmpty(href))
                    {
                        return (type, href, courseId, title);
                    }
                }

                return (type, "index.html", courseId, title);
            }
            catch
            {
                // A manifest that fails to load or parse is treated as SCORM 1.2 with default
                // values.
                return (CourseType.Scorm12, "index.html", "", "Unknown SCORM Course");
            }
        }

        /// <summary>
        /// Searches depth-first in pre-order: each item's own identifierref is checked before its
        /// children, and items without one are searched into. Example: item A with no reference
        /// contains A1 with r1, followed by item B with r2; this returns r1.
        /// </summary>
        private string GetFirstIdentifierRef(XElement element, XNamespace ns)
        {
            if (element == null) return null;
            foreach (var item in element.Elements(ns + "item"))
            {
                var idref = item.Attribute("identifierref")?.Value;
                if (!string.IsNullOrEmpty(idref)) return idref;

                var childRef = GetFirstIdentifierRef(item, ns);
                if (!string.IsNullOrEmpty(childRef)) return childRef;
            }
            // Null means that no item at any depth has a non-empty reference.
            return null;
        }
    }
}
