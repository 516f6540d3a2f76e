using System;

namespace Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.Enrollments
{
    /// <summary>
    /// The enrollment returned by POST /api/v1/courses/:course_id/enrollments. The SIS ids are
    /// null when the course or section has none.
    /// </summary>
    public class EnrollmentResponse
    {
        public long id { get; set; }
        public long user_id { get; set; }
        public long course_id { get; set; }
        public long course_section_id { get; set; }
        public string sis_course_id { get; set; }
        public string sis_section_id { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
    }
}
