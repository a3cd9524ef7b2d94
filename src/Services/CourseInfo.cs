/*
 * Holds the details of one parsed course package: its type, entry file, extraction folder,
 * activity ID, name and ID, with every string defaulting to empty.
 */
namespace SCORMandXapiTester.Services
{
    public class CourseInfo
    {
        public CourseType Type { get; set; }
        public string EntryPoint { get; set; } = string.Empty;
        public string BaseDirectory { get; set; } = string.Empty;
        public string ActivityId { get; set; } = string.Empty;
        public string CourseName { get; set; } = string.Empty;
        public string CourseId { get; set; } = string.Empty;
    }
}
