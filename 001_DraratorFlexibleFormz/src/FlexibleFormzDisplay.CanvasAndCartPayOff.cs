/*
 * Pushes enrollments to a Canvas course API, pulls quiz lists and quiz submissions back into local
 * tables, and pays off an iMIS commerce cart. Each Canvas method takes an XML string, checks the
 * _canvasLicenseValid flag, gets BaseUrl and Token from a Canvas Init object and calls the REST
 * API with RestSharp. Results are written to tblZen_Canvas_* tables over a connection opened with
 * the iBO admin connection string. Submissions are fetched page by page: GetAllSubmissions calls
 * itself with the next page link. CartPayOff builds one remittance from the XML and submits the
 * cart, leaving order results in Session. Most failures are reported as text added to the class's
 * _errorOutputs list.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Web.UI;
using System.Xml.Linq;
using System.Xml.XPath;
using Asi;
using Asi.Business.ContentManagement;
using Asi.Membership;
using Asi.Security.Utility;
using Asi.Soa.ClientServices;
using Asi.Soa.Commerce.DataContracts;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Asi.Web;
using Asi.Web.iParts;
using Asi.Web.UI.WebControls;
using log4net;
using Telerik.Web.UI;


namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        /// <summary>
        /// For Canvas API. Enroll each student in student Order Entry XML string
        /// </summary>
        public void CanvasEnrollStudents(string canvasString)
        {
            // Both guards return quietly: an invalid license or empty input adds nothing to
            // _errorOutputs, so the caller cannot tell them apart from a run with nothing to do.
            if (!_canvasLicenseValid) return;
            if (string.IsNullOrEmpty(canvasString)) return;
            // Created once per call; its BaseUrl and Token are reused for every enrollment request
            // in the loop below.
            var canvas = new Drarator.FlexibleFormz.Integrations.Canvas.Init();

            // One try wraps the whole loop. Malformed XML, a missing required element, a failed
            // deserialization or a database error ends processing of all remaining Enrollment
            // elements and records a single error entry.
            try
            {
                XDocument xDoc = XDocument.Parse(canvasString);
                // One open connection serves the duplicate check and the insert for every
                // enrollment in this call.
                using (var conn = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
                {
                    conn.Open();

                    // Descendants finds Enrollment elements at any depth. CanvasUserId and
                    // CourseSisId are read without a null check, so each Enrollment must have
                    // them; EnrollmentType and CourseSection are optional.
                    foreach (XElement element in xDoc.Descendants("Enrollment"))
                    {
                        string canvasUserId = element.Element("CanvasUserId").Value;
                        string type = string.Empty;
                        // A missing optional element leaves the value empty, and the matching form
                        // field is then left out of the request body.
                        if (element.Element("EnrollmentType") != null) type = element.Element("EnrollmentType").Value;

                        string section = string.Empty;
                        if (element.Element("CourseSection") != null) section = element.Element("CourseSection").Value;

                        // HttpUtility.UrlEncode turns spaces into '+'. For example, CourseSisId
                        // "BIO 101" gives BaseUrl +
                        // "/api/v1/courses/sis_course_id:BIO+101/enrollments".
                        var client = new RestSharp.RestClient(canvas.BaseUrl + "/api/v1/courses/sis_course_id:" +
                                                              System.Web.HttpUtility.UrlEncode(element
                                                                  .Element("CourseSisId").Value) + "/enrollments");
                        var request = new RestSharp.RestRequest(RestSharp.Method.POST);
                        request.AddHeader("Cache-Control", "no-cache");
                        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                        request.AddHeader("Authorization", "Bearer " + canvas.Token);
                        // %5B and %5D are the URL-encoded square brackets of Canvas form keys such
                        // as enrollment[user_id]. For user 42, type "StudentEnrollment" and no
                        // section, the body is
                        // enrollment%5Buser_id%5D=42&enrollment%5Btype%5D=StudentEnrollment&enrollment%5Benrollment_state%5D=active.
                        // Only the type value is passed through UrlEncode; the user id and section
                        // are added as given.
                        request.AddParameter("application/x-www-form-urlencoded",
                            "enrollment%5Buser_id%5D=" + canvasUserId +
                            (string.IsNullOrEmpty(type)
                                ? string.Empty
                                : "&enrollment%5Btype%5D=" + System.Web.HttpUtility.UrlEncode(type)) +
                            "&enrollment%5Benrollment_state%5D=active" +
                            (string.IsNullOrEmpty(section)
                                ? string.Empty
                                : "&enrollment%5Bcourse_section_id%5D=" + section),
                            RestSharp.ParameterType.RequestBody);
                        var response = client.Execute(request);
                        // Only status 200 counts as success. Any other status, including other 2xx
                        // codes, goes to the else branch and is recorded with the response body.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // The response body is read as one enrollment. Its id, the Canvas
                            // enrollment id, is the key used to avoid storing the same enrollment
                            // twice.
                            var json =
                                Newtonsoft.Json.JsonConvert
                                    .DeserializeObject<
                                        Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.Enrollments.
                                        EnrollmentResponse>(response.Content.ToString());
                            using (var cmd = new SqlCommand())
                            {
                                cmd.Connection = conn;
                                cmd.CommandText =
                                    "SELECT COUNT(CourseEnrollmentId) FROM [tblZen_Canvas_Enrollments] WHERE [CourseEnrollmentId] = @EnrollmentId";
                                cmd.Parameters.AddWithValue("@EnrollmentId", json.id);
                                // COUNT returns an int, so the boxed result equals 0 only when no
                                // row has this enrollment id. Running the same XML again therefore
                                // adds at most one row per Canvas enrollment id.
                                var noOfRows = cmd.ExecuteScalar();
                                if (noOfRows.Equals(0))
                                {
                                    using (var cmd2 = new SqlCommand())
                                    {
                                        cmd2.Connection = conn;
                                        cmd2.CommandText = @"INSERT INTO[dbo].[tblZen_Canvas_Enrollments]
                                                               ([CourseEnrollmentId]
                                                               ,[UserId]
                                                               ,[CourseSisId]
                                                               ,[SectionSisId]
                                                               ,[CourseId]
                                                               ,[SectionId]
                                                               ,[CreatedAt]
                                                               ,[UpdatedAt])
                                                         VALUES
                                                               (@EnrollmentId
                                                               ,@UserId
                                                               ,@CourseSisId
                                                               ,@SectionSisId
                                                               ,@CourseId
                                                               ,@SectionId
                                                               ,@CreatedAt
                                                               ,@UpdatedAt)
                                                            ";
                                        cmd2.Parameters.AddWithValue("@EnrollmentId", json.id);
                                        cmd2.Parameters.AddWithValue("@UserId", json.user_id);
                                        // SIS ids that Canvas returns as null are stored as empty
                                        // strings. The numeric ids and timestamps go in as they
                                        // were deserialized.
                                        cmd2.Parameters.AddWithValue("@CourseSisId", json.sis_course_id ?? string.Empty);
                                        cmd2.Parameters.AddWithValue("@SectionSisId",
                                            json.sis_section_id ?? string.Empty);
                                        cmd2.Parameters.AddWithValue("@CourseId", json.course_id);
                                        cmd2.Parameters.AddWithValue("@SectionId", json.course_section_id);
                                        cmd2.Parameters.AddWithValue("@CreatedAt", json.created_at);
                                        cmd2.Parameters.AddWithValue("@UpdatedAt", json.updated_at);
                                        cmd2.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The error text includes the Canvas user id and the raw response
                            // body. Processing then moves on to the next Enrollment.
                            _errorOutputs.Add("Enrollment for " + canvasUserId + " failed. Status: " +
                                              response.Content);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Concatenating a null InnerException adds nothing. A non-null one adds its
                // ToString text, including its stack trace.
                _errorOutputs.Add("Canvas Enrollments: " + ex.Message + ", " + ex.InnerException);
            }
        }

        /// <summary>
        /// For Canvas API. Get quiz info. Canvas sis_course_id list as XML, one CourseSisId element per course.
        /// </summary>
        public void CanvasGetQuizzesByCourseSisID(string canvasString)
        {
            // The same silent guards as CanvasEnrollStudents apply: an invalid license or empty
            // input returns without adding an error.
            if (!_canvasLicenseValid) return;
            if (string.IsNullOrEmpty(canvasString)) return;
            var canvas = new Drarator.FlexibleFormz.Integrations.Canvas.Init();

            try
            {
                XDocument xDoc = XDocument.Parse(canvasString);
                using (var conn = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
                {
                    conn.Open();
                    // Each CourseSisId element's text is used both in the request path and as the
                    // CourseSisId column value. One GET is made per element.
                    foreach (XElement element in xDoc.Descendants("CourseSisId"))
                    {
                        // For example, CourseSisId "BIO101" requests BaseUrl +
                        // "/api/v1/courses/sis_course_id:BIO101/quizzes".
                        var client = new RestSharp.RestClient(canvas.BaseUrl + "/api/v1/courses/sis_course_id:" +
                                                              System.Web.HttpUtility.UrlEncode(element.Value) +
                                                              "/quizzes");
                        var request = new RestSharp.RestRequest(RestSharp.Method.GET);
                        request.AddHeader("Cache-Control", "no-cache");
                        // The lowercase header name works because HTTP header names are
                        // case-insensitive.
                        request.AddHeader("authorization", "Bearer " + canvas.Token);
                        var response = client.Execute(request);

                        // A non-200 response skips the course without adding to _errorOutputs.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // Quiz.Quizzes turns the JSON array in the response body into the
                            // Quiz[] that the insert loop walks.
                            Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.QuizJsonClasses.Quiz[] quizzes =
                                Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.QuizJsonClasses.Quiz.Quizzes(
                                    response.Content.ToString());

                            foreach (
                                var q in
                                quizzes)
                            {
                                using (var cmd = new SqlCommand())
                                {
                                    cmd.Connection = conn;
                                    // Rows are keyed on the course and quiz pair. The same quiz id
                                    // under a different CourseSisId gets its own row.
                                    cmd.CommandText =
                                        "SELECT COUNT(CourseSisId) FROM [tblZen_Canvas_QuizzesByCourse] WHERE CourseSisId = @CourseId AND QuizId = @QuizId";
                                    cmd.Parameters.AddWithValue("@CourseId", element.Value);
                                    cmd.Parameters.AddWithValue("@QuizId", q.id);
                                    var noOfQuizzes = cmd.ExecuteScalar();
                                    // Only new pairs are inserted. An existing row is never
                                    // updated, so later changes in Canvas to title, type, question
                                    // count or points are not copied.
                                    if (noOfQuizzes.Equals(0))
                                    {
                                        using (var cmdInsert = new SqlCommand())
                                        {
                                            cmdInsert.Connection = conn;
                                            cmdInsert.CommandText =
                                                @"INSERT INTO [dbo].[tblZen_Canvas_QuizzesByCourse]
                                                                               ([CourseSisId]
                                                                               ,[QuizId]
                                                                               ,[QuizTitle]
                                                                               ,[QuizType]
                                                                               ,[QuestionsCount]
                                                                               ,[PointsPossible])
                                                                         VALUES
                                                                               (@CourseId
                                                                               ,@QuizId
                                                                               ,@QuizTitle
                                                                               ,@QuizType
                                                                               ,@QuestionsCount
                                                                               ,@PointsPossible)";
                                            cmdInsert.Parameters.AddWithValue("@CourseId", element.Value);
                                            cmdInsert.Parameters.AddWithValue("@QuizId", q.id);
                                            cmdInsert.Parameters.AddWithValue("@QuizTitle", q.title);
                                            cmdInsert.Parameters.AddWithValue("@QuizType", q.quiz_type);
                                            cmdInsert.Parameters.AddWithValue("@QuestionsCount", q.question_count);
                                            cmdInsert.Parameters.AddWithValue("@PointsPossible", q.points_possible);
                                            cmdInsert.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from parsing, HTTP or SQL, ends the remaining courses and is
                // recorded once with its inner exception text.
                _errorOutputs.Add("Canvas Get Quizzes by Course SIS ID: " + ex.Message + ", " + ex.InnerException);
            }
        }

        /// <summary>
        /// For Canvas API. Get list of quiz submissions.
        /// </summary>
        public void CanvasGetSubmissionsByCourseSisIdAndQuizzes(string canvasString)
        {
            // The same license and empty-input guards apply, and they also return silently.
            if (!_canvasLicenseValid) return;
            if (string.IsNullOrEmpty(canvasString)) return;
            var canvas = new Drarator.FlexibleFormz.Integrations.Canvas.Init();

            try
            {
                XDocument xDoc = XDocument.Parse(canvasString);
                // Each Quiz element must have CourseSisId and QuizId children. If either is
                // missing, the NullReferenceException is caught below and the remaining quizzes
                // are skipped.
                foreach (XElement element in xDoc.Descendants("Quiz"))
                {
                    // The empty first argument tells GetAllSubmissions to build the first-page URL
                    // from the course and quiz ids rather than follow a paging link.
                    GetAllSubmissions("", element.Element("CourseSisId").Value, element.Element ("QuizId").Value , canvas);
                }
            }
            catch (Exception ex)
            {
                // GetAllSubmissions has no try of its own, so this catch also handles failures
                // from any page of its recursion.
                _errorOutputs.Add("Canvas Get Submissions by Course SIS ID and Quiz ID: " + ex.Message + ", " +
                                  ex.InnerException);
            }
        }

        /// <summary>
        /// Fetches one page of submissions for a course and quiz, inserts or updates each one, and
        /// then calls itself with the next page link until none is left. Each call opens its own
        /// connection, which stays open while the nested call handles the following page.
        /// </summary>
        private void GetAllSubmissions(string url, string courseSisId, string quizId, Drarator.FlexibleFormz.Integrations.Canvas.Init canvas)
        {
            using (var conn = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
            {
                conn.Open();
                var client = new RestSharp.RestClient(canvas.BaseUrl + "/api/v1/courses/sis_course_id:" +
                                                      System.Web.HttpUtility.UrlEncode(courseSisId) + "/quizzes/" +
                                                      System.Web.HttpUtility.UrlEncode(quizId) + "/submissions");
                // A non-empty url replaces the built URL entirely. The next link taken from the
                // Link header is a full URL, so the path and paging query come only from it.
                if (!string.IsNullOrEmpty(url)) client = new RestSharp.RestClient(url);

                var request = new RestSharp.RestRequest(RestSharp.Method.GET);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddHeader("authorization", "Bearer " + canvas.Token);
                var response = client.Execute(request);
                // next stays empty when the status is not 200, so the recursion stops there
                // without recording an error.
                var next = string.Empty;
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The raw Link header value is passed to LinksFromHeader, and its NextLink
                    // decides whether the recursion continues.
                    var linkString = response.Headers.ToList().Find(x => x.Name == "Link").Value.ToString();
                    var links = Drarator.Library.LinkHeader.LinksFromHeader(linkString);
                    next = links.NextLink;
                    // The body is read as a QuizzSubmissions object, and its quiz_submissions
                    // collection holds this page's submissions.
                    var json =
                        Newtonsoft.Json.JsonConvert
                        .DeserializeObject<
                            Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.QuizJsonClasses.QuizzSubmissions>(
                            response.Content.ToString());

                    foreach (var q in json.quiz_submissions)
                    {
                        using (var cmd = new SqlCommand())
                        {
                            cmd.Connection = conn;
                            // The stored WorkflowState of an existing row decides whether a
                            // submission is inserted, updated or left alone.
                            cmd.CommandText =
                                "SELECT WorkflowState FROM [tblZen_Canvas_QuizSubmissions] WHERE CourseSisId = @CourseId AND SubmissionId = @SubmissionId";
                            cmd.Parameters.AddWithValue("@CourseId", courseSisId);
                            cmd.Parameters.AddWithValue("@SubmissionId", q.submission_id);
                            // ExecuteScalar gives null when no row matches and DBNull for a NULL
                            // column, and DBNull.ToString() is empty. A missing row, a NULL state
                            // and an empty-string state all come out empty and take the insert
                            // branch.
                            var workflowState = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                            if (string.IsNullOrEmpty(workflowState))
                            {
                                using (var cmdInsert = new SqlCommand())
                                {
                                    cmdInsert.Connection = conn;
                                    cmdInsert.CommandText =
                                        @"INSERT INTO [dbo].[tblZen_Canvas_QuizSubmissions]
                                                                               ( [CourseSISID]
                                                                                ,[ID]
                                                                                ,[QuizID]
                                                                                ,[QuizVersion]
                                                                                ,[UserID]
                                                                                ,[SubmissionID]
                                                                                ,[Score]
                                                                                ,[KeptScore]
                                                                                ,[StartedAt]
                                                                                ,[EndAt]
                                                                                ,[FinishedAt]
                                                                                ,[Attempt]
                                                                                ,[WorkflowState]
                                                                                ,[QuizPointsPossible]
                                                                                ,[TimeSpent] )
                                                                         VALUES
                                                                               (@CourseId
                                                                               ,@Id
                                                                               ,@QuizId
                                                                               ,@QuizVersion
                                                                               ,@UserId
                                                                               ,@SubmissionId
                                                                               ,@Score
                                                                               ,@KeptScore
                                                                               ,@StartedAt
                                                                               ,@EndAt
                                                                               ,@FinishedAt 
                                                                               ,@Attempt
                                                                               ,@WorkflowState
                                                                               ,@QuizPointsPossible
                                                                               ,@TimeSpent)";
                                    cmdInsert.Parameters.AddWithValue("@CourseId", courseSisId);
                                    cmdInsert.Parameters.AddWithValue("@Id", q.id);
                                    cmdInsert.Parameters.AddWithValue("@QuizId", q.quiz_id);
                                    cmdInsert.Parameters.AddWithValue("@QuizVersion", q.quiz_version);
                                    cmdInsert.Parameters.AddWithValue("@UserId", q.user_id);
                                    cmdInsert.Parameters.AddWithValue("@SubmissionId", q.submission_id);
                                    // Score and KeptScore default to "0" when missing, while the
                                    // other optional fields default to empty strings.
                                    cmdInsert.Parameters.AddWithValue("@Score", q.score ?? "0");
                                    cmdInsert.Parameters.AddWithValue("@KeptScore", q.kept_score ?? "0");
                                    cmdInsert.Parameters.AddWithValue("@StartedAt", q.started_at ?? string.Empty);
                                    cmdInsert.Parameters.AddWithValue("@EndAt", q.end_at ?? string.Empty);
                                    cmdInsert.Parameters.AddWithValue("@FinishedAt", q.finished_at ?? string.Empty);
                                    cmdInsert.Parameters.AddWithValue("@Attempt", q.attempt ?? string.Empty);
                                    cmdInsert.Parameters.AddWithValue("@WorkflowState", q.workflow_state ?? string.Empty);
                                    cmdInsert.Parameters.AddWithValue("@QuizPointsPossible",
                                        q.quiz_points_possible ?? string.Empty);
                                    cmdInsert.Parameters.AddWithValue("@TimeSpent", q.time_spent ?? string.Empty);
                                    cmdInsert.ExecuteNonQuery();
                                }
                            }
                            else if (!workflowState.Equals("complete"))
                            {
                                using (var cmdUpdate = new SqlCommand())
                                {
                                    cmdUpdate.Connection = conn;
                                    // The row is matched on SubmissionId alone. The course, quiz
                                    // id, version, user and Id columns keep the values written at
                                    // insert time.
                                    cmdUpdate.CommandText =
                                        @"UPDATE [dbo].[tblZen_Canvas_QuizSubmissions]
                                                                   SET [Score] = @Score
                                                                      ,[KeptScore] = @KeptScore
                                                                      ,[StartedAt] = @StartedAt
                                                                      ,[EndAt] = @EndAt
                                                                      ,[FinishedAt] = @FinishedAt
                                                                      ,[Attempt] = @Attempt
                                                                      ,[WorkflowState] = @WorkflowState
                                                                      ,[QuizPointsPossible] = @QuizPointsPossible
                                                                      ,[TimeSpent] = @TimeSpent
                                                                 WHERE SubmissionId = @SubmissionId";
                                    cmdUpdate.Parameters.AddWithValue("@SubmissionId", q.submission_id);
                                    cmdUpdate.Parameters.AddWithValue("@Score", q.score ?? "0");
                                    cmdUpdate.Parameters.AddWithValue("@KeptScore", q.kept_score ?? "0");
                                    cmdUpdate.Parameters.AddWithValue("@StartedAt", q.started_at ?? string.Empty);
                                    cmdUpdate.Parameters.AddWithValue("@EndAt", q.end_at ?? string.Empty);
                                    cmdUpdate.Parameters.AddWithValue("@FinishedAt", q.finished_at ?? string.Empty);
                                    cmdUpdate.Parameters.AddWithValue("@Attempt", q.attempt ?? string.Empty);
                                    cmdUpdate.Parameters.AddWithValue("@WorkflowState", q.workflow_state ?? string.Empty);
                                    cmdUpdate.Parameters.AddWithValue("@QuizPointsPossible",
                                        q.quiz_points_possible ?? string.Empty);
                                    cmdUpdate.Parameters.AddWithValue("@TimeSpent", q.time_spent ?? string.Empty);
                                    cmdUpdate.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    // Recursion happens only after every row of the current page is written. Three
                    // pages mean three nested calls, each holding its own open connection.
                    if (!string.IsNullOrEmpty(next)) GetAllSubmissions(next, courseSisId, quizId, canvas);
                }
            }
        }

        /// <summary>
        /// For FF cart pay off
        /// </summary>
        /// <param name="cartPayOffXmlString">XML string with required properties</param>
        public void CartPayOff(string cartPayOffXmlString)
        {
            // An empty string returns without an error entry. A string that fails to parse is
            // recorded and stops the method.
            if (string.IsNullOrEmpty(cartPayOffXmlString)) return;

            var xDoc = new XDocument();
            try
            {
                xDoc = XDocument.Parse(cartPayOffXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Pay-off Cart XML: " + ex.Message);
                return;
            }
            // These four elements are checked only for presence anywhere in the document. An
            // element with an empty value passes this check.
            if (!xDoc.Descendants("UserId").Any() || !xDoc.Descendants("UpdatedById").Any() ||
                !xDoc.Descendants("CashAccount").Any() || !xDoc.Descendants("PaymentReference").Any())
            {
                _errorOutputs.Add("Pay-off Cart XML not valid.");
                return;
            }

            // With the invariant culture and only AllowDecimalPoint, "12.50" parses to 12.50.
            // "1,200.00", "-5" or a currency symbol make TryParse fail and leave amount at 0, and
            // a missing Amount element also means 0.
            var amount = 0m;
            if (xDoc.Descendants("Amount").Any()) decimal.TryParse(xDoc.Descendants("Amount").FirstOrDefault().Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount);
            CartData cartResult = null;

            // CartId is only tested for emptiness and its value is not used later. It chooses
            // between looking the cart up by user and updated-by ids, and loading the cart through
            // CartManager below.
            var cartId = xDoc.Descendants("CartId").FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(cartId))
            {
                // The Cart query has two equality criteria, UserId and UpdatedBy, both taken from
                // the first matching element in the XML.
                var query = new QueryData("Cart")
                {
                    Criteria = new CriteriaDataCollection
                    {
                        CriteriaData.Equal("UserId", xDoc.Descendants("UserId").FirstOrDefault().Value),
                        CriteriaData.Equal("UpdatedBy", xDoc.Descendants("UpdatedById").FirstOrDefault().Value)
                    }
                };
                var cartResults = entityManager.Find(query);
                // Only the first result is used. When nothing matches, the method ends without an
                // error entry and without touching Session.
                if (cartResults.Result != null && cartResults.Result.Count > 0) cartResult = (CartData)cartResults.Result[0];
                if (cartResult != null)
                {
                    // A single remittance is built: the amount in the order's currency,
                    // CashAccount as the payment method id and PaymentReference as the reference
                    // number.
                    var Remittance = new Asi.Soa.Commerce.DataContracts.RemittanceData
                    {
                        Amount = new MonetaryAmountData(amount, cartResult.ComboOrder.Order.Currency),
                        PaymentMethod = new Asi.Soa.Commerce.DataContracts.PaymentMethodData
                        {
                            PaymentMethodId = xDoc.Descendants("CashAccount").FirstOrDefault().Value
                        },
                        ReferenceNumber = xDoc.Descendants("PaymentReference").FirstOrDefault().Value
                    };
                    // Assigning a new collection replaces any payments already on the order, so
                    // this one remittance is the only payment submitted.
                    cartResult.ComboOrder.Payments = new Asi.Soa.Commerce.DataContracts.RemittanceDataCollection
                    {
                        Remittance
                    };

                    // The cart is submitted through entityManager, and the response is cast to
                    // ValidateResultsData so its validity and messages can be read.
                    var results = (ValidateResultsData)entityManager.Execute(new Asi.Soa.Commerce.DataContracts.CartSubmissionRequest
                    {
                        Cart = cartResult
                    });
                    if (results.IsValid)
                    {
                        // The returned entity replaces the local cart, so the invoices and order
                        // number below come from the submitted result.
                        cartResult = (CartData)results.Entity;

                        // For invoices 101 and 102 and order 5001, Session holds
                        // <CartResults><InvoiceIds><InvoiceId>101</InvoiceId><InvoiceId>102</InvoiceId></InvoiceIds><OrderNumber>5001</OrderNumber></CartResults>.
                        // With no invoices, string.Join gives a single empty InvoiceId element.
                        var resultIdsString = "<InvoiceIds><InvoiceId>" + string.Join("</InvoiceId><InvoiceId>", cartResult.ComboOrder.Invoices.Select(i => i.InvoiceId).ToList()) + "</InvoiceId></InvoiceIds>";
                        var orderNumberString = "<OrderNumber>" + (cartResult.ComboOrder.Order.OrderNumber ?? string.Empty) + "</OrderNumber>";
                        // These Session keys are read by name elsewhere, so renaming any of them
                        // breaks whatever reads the results, confirmation order or error.
                        Session["Beltalia.WebToolz.Cart.ResultsId"] = "<CartResults>" + resultIdsString + orderNumberString + "</CartResults>";
                        Session["Asi.Web.iParts.Commerce.OrderConfirmationDisplay.ComboOrder"] = Asi.Utilities.DataHelpers.SerializeToJsonString(cartResult.ComboOrder);
                        // The value stored is the literal text "SoldToEmailAddress", not an
                        // address looked up from the order.
                        Session["Asi.Web.iParts.Commerce.OrderConfirmationDisplay.EmailTo"] = "SoldToEmailAddress";
                        var cm = new CartManager(entityManager, cartResult.CartId);
                        // The cart is deleted only when CartManager reports that it is not empty.
                        if (cm != null && !cm.CartIsEmpty) cm.DeleteCart();
                    }
                    else
                    {
                        // The validation summary goes both to Session, for display, and to
                        // _errorOutputs. No Session result keys are set on this path.
                        Session["Beltalia.WebToolz.Cart.Error"] = results.ValidationResults.Summary;
                        _errorOutputs.Add(results.ValidationResults.Summary);
                    }
                }
            }
            else
            {
                // On this path the cart is the one CartManager loads for the currently selected
                // iMIS id, with base.EntityManager, not one found from the XML ids.
                var cm = new CartManager(base.EntityManager, Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                var comboOrder = cm.Cart.ComboOrder;
                var Remittance = new Asi.Soa.Commerce.DataContracts.RemittanceData
                {
                    Amount = new MonetaryAmountData(amount, comboOrder.Order.Currency),
                    PaymentMethod = new Asi.Soa.Commerce.DataContracts.PaymentMethodData
                    {
                        PaymentMethodId = xDoc.Descendants("CashAccount").FirstOrDefault().Value
                    },
                    ReferenceNumber = xDoc.Descendants("PaymentReference").FirstOrDefault().Value
                };
                cm.Cart.ComboOrder.Payments = new Asi.Soa.Commerce.DataContracts.RemittanceDataCollection
                {
                    Remittance
                };

                // SubmitCart submits the cart that was just given the single remittance, and
                // returns a result whose Entity holds the submitted cart.
                var results = cm.SubmitCart();
                if (results.IsValid)
                {
                    // The pattern match fails when any part of the chain is null, so the
                    // registrant cache is refreshed only when a sold-to party id exists and is not
                    // empty.
                    if (comboOrder?.Order?.SoldToCustomerParty?.PartyId is string customerId && !string.IsNullOrEmpty(customerId))
                    {
                        EventRegistrantContext.RefreshRegistrantContextCache(customerId);
                    }
                    // The confirmation data is taken from results.Entity, the submitted cart,
                    // rather than the comboOrder read before submission.
                    Session["Asi.Web.iParts.Commerce.OrderConfirmationDisplay.ComboOrder"] =
                        Asi.Utilities.DataHelpers.SerializeToJsonString(results.Entity.ComboOrder);
                    Session["Asi.Web.iParts.Commerce.OrderConfirmationDisplay.EmailTo"] = "SoldToEmailAddress";
                    // The CartResults XML has the same shape as on the lookup path, so readers of
                    // this Session key get one format from either path.
                    var resultIdsString = "<InvoiceIds><InvoiceId>" + string.Join("</InvoiceId><InvoiceId>", results.Entity.ComboOrder.Invoices.Select(i => i.InvoiceId).ToList()) + "</InvoiceId></InvoiceIds>";
                    var orderNumberString = "<OrderNumber>" + (results.Entity.ComboOrder.Order.OrderNumber ?? string.Empty) + "</OrderNumber>";

                    Session["Beltalia.WebToolz.Cart.ResultsId"] = "<CartResults>" + resultIdsString + orderNumberString + "</CartResults>";
                }
                else
                {
                    // As on the lookup path, the failure summary is stored in Session and added to
                    // _errorOutputs, and no result keys are set.
                    Session["Beltalia.WebToolz.Cart.Error"] = results.ValidationResults.Summary;
                    _errorOutputs.Add(results.ValidationResults.Summary);
                }
            }
        }
    }
}
