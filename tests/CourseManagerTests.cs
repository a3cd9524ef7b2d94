/*
 * Checks how CourseManager turns an uploaded zip into a CourseInfo: which course type it detects
 * from the descriptor file, and which entry point, course id and name it reads. Each test writes a
 * new zip to the temp folder through TestHelpers.Zip and hands its path to
 * ExtractAndParsePackageAsync. The cases cover a SCORM 1.2 manifest, a SCORM 2004 schema version,
 * a tincan.xml descriptor, a package with no descriptor and a manifest that is not well-formed
 * XML.
 */
using SCORMandXapiTester.Services;
using Xunit;

namespace SCORMandXapiTester.Tests
{
    public class CourseManagerTests
    {
        private readonly CourseManager _courseManager = new CourseManager();

        /// <summary>
        /// Each tuple becomes one zip entry, with its name as the path inside the archive, so a
        /// name like "content/start.html" lands in a subfolder.
        /// </summary>
        private Task<CourseInfo> UploadAsync(params (string Name, string Content)[] entries)
        {
            return _courseManager.ExtractAndParsePackageAsync(TestHelpers.Zip(entries));
        }

        [Fact]
        public async Task Scorm12ManifestGivesDefaultOrganizationAndFirstReferencedResource()
        {
            // ORG1 comes first, but the default attribute selects ORG2. Inside ORG2, item I2
            // (nested under I1) is the first item with an identifierref in document order, ahead
            // of I3. So the expected entry point is R2's href rather than R1's "other.html".
            var course = await UploadAsync(("imsmanifest.xml", """
                <manifest identifier="M" xmlns="http://www.imsproject.org/xsd/imscp_rootv1p1p2">
                  <metadata><schemaversion>1.2</schemaversion></metadata>
                  <organizations default="ORG2">
                    <organization identifier="ORG1"><title>Other</title><item identifier="I0" identifierref="R1" /></organization>
                    <organization identifier="ORG2">
                      <title>Fire Safety</title>
                      <item identifier="I1"><title>Module</title><item identifier="I2" identifierref="R2" /></item>
                      <item identifier="I3" identifierref="R1" />
                    </organization>
                  </organizations>
                  <resources>
                    <resource identifier="R1" href="other.html" />
                    <resource identifier="R2" href="content/start.html" />
                  </resources>
                </manifest>
                """), ("content/start.html", "<html></html>"));

            Assert.Equal(CourseType.Scorm12, course.Type);
            Assert.Equal("content/start.html", course.EntryPoint);
            Assert.Equal("ORG2", course.CourseId);
            Assert.Equal("Fire Safety", course.CourseName);
            // Extraction keeps the archive's folder layout under BaseDirectory.
            Assert.True(File.Exists(Path.Combine(course.BaseDirectory, "content", "start.html")));
        }

        [Fact]
        public async Task SchemaVersionHolding2004GivesScorm2004()
        {
            // A schema version that contains "2004" is expected to give SCORM 2004. With no
            // resources the entry point falls back to "index.html", and without a default
            // attribute the one organization still supplies the id.
            var course = await UploadAsync(("imsmanifest.xml", """
                <manifest xmlns="http://www.imsglobal.org/xsd/imscp_v1p1">
                  <metadata><schemaversion>2004 4th Edition</schemaversion></metadata>
                  <organizations><organization identifier="O"><title>T</title></organization></organizations>
                </manifest>
                """));

            Assert.Equal(CourseType.Scorm2004, course.Type);
            Assert.Equal("index.html", course.EntryPoint);
            Assert.Equal("O", course.CourseId);
        }

        [Fact]
        public async Task TinCanXmlGivesXapiLaunchActivityAndName()
        {
            // The activity id is expected as both ActivityId and CourseId. The launch element's
            // text becomes the entry point and the name element's text the course name.
            var course = await UploadAsync(("tincan.xml", """
                <tincan xmlns="http://projecttincan.com/tincan.xsd">
                  <activities>
                    <activity id="http://example.com/course/1" type="http://adlnet.gov/expapi/activities/course">
                      <name>Intro to xAPI</name>
                      <launch lang="en-us">story.html</launch>
                    </activity>
                  </activities>
                </tincan>
                """));

            Assert.Equal(CourseType.xAPI, course.Type);
            Assert.Equal("story.html", course.EntryPoint);
            Assert.Equal("http://example.com/course/1", course.ActivityId);
            Assert.Equal("http://example.com/course/1", course.CourseId);
            Assert.Equal("Intro to xAPI", course.CourseName);
        }

        [Fact]
        public async Task MissingOrMalformedDescriptorsFallBack()
        {
            // A zip with only an HTML page and no descriptor gives Unknown.
            var unknown = await UploadAsync(("index.html", "<html></html>"));
            Assert.Equal(CourseType.Unknown, unknown.Type);

            // The XML is cut off, yet the presence of imsmanifest.xml still gives SCORM 1.2, with
            // a fallback name and entry point instead of an exception.
            var malformed = await UploadAsync(("imsmanifest.xml", "<manifest><organizations>"));
            Assert.Equal(CourseType.Scorm12, malformed.Type);
            Assert.Equal("Unknown SCORM Course", malformed.CourseName);
            Assert.Equal("index.html", malformed.EntryPoint);
        }
    }
}
