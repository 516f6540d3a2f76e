using Newtonsoft.Json;

namespace Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.QuizJsonClasses
{
    /// <summary>
    /// One quiz of the array returned by GET /api/v1/courses/:course_id/quizzes.
    /// </summary>
    public class Quiz
    {
        public long id { get; set; }
        public string title { get; set; }
        public string quiz_type { get; set; }
        public int question_count { get; set; }
        /// <summary>
        /// Null for a quiz without points.
        /// </summary>
        public double? points_possible { get; set; }

        public static Quiz[] Quizzes(string json)
        {
            return JsonConvert.DeserializeObject<Quiz[]>(json);
        }
    }

    /// <summary>
    /// The page returned by GET /api/v1/courses/:course_id/quizzes/:quiz_id/submissions; further
    /// pages are linked from the Link header.
    /// </summary>
    public class QuizzSubmissions
    {
        public Quiz_Submissions[] quiz_submissions { get; set; }

        /// <summary>
        /// Scores, times and the attempt are kept as the text Canvas sends (numbers or ISO dates),
        /// and are null until the quiz has been taken.
        /// </summary>
        public class Quiz_Submissions
        {
            public long id { get; set; }
            public long quiz_id { get; set; }
            public int quiz_version { get; set; }
            public long user_id { get; set; }
            public long submission_id { get; set; }
            public string score { get; set; }
            public string kept_score { get; set; }
            public string started_at { get; set; }
            public string end_at { get; set; }
            public string finished_at { get; set; }
            public string attempt { get; set; }
            public string workflow_state { get; set; }
            public string quiz_points_possible { get; set; }
            public string time_spent { get; set; }
        }
    }
}
