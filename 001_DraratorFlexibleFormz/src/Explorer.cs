/*
 * Page that, on load, pulls quiz submissions from a Canvas REST API and hands each result to a
 * stored procedure. It opens a separate connection for each step, in order: read the highest
 * issued report id, read the first pending course/quiz pair, load the API base URL and decrypted
 * bearer token from the settings table, then loop over every distinct course/quiz pair with
 * neither StartedAt nor FinishedAt set. For each pair it calls the submissions endpoint and passes
 * the JSON body, converted to XML, to Zen_Canvas_Quiz_DetailsByCourse. The token and URL from the
 * settings step are shared by all calls in the final loop.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Telerik;
using Telerik.Web.UI;
using Asi.iBO;
using System.Data;
using System.Data.SqlClient;
using Asi.Business.ContentManagement;
using Newtonsoft.Json;
using RestSharp;
namespace Drarator.FlexibleFormz
{
    public class Explorer : System.Web.UI.Page
    {
        protected HtmlForm form2;
        protected RadScriptManager RadScriptManager1;
        protected RadFileExplorer FileExplorer1;

        protected void Page_Load(object sender, EventArgs e)
        {//For canvas
         
            string lastReportId = "0";
            using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
            {
                connection.Open();
                SqlCommand reportIdCommand = new SqlCommand();
                reportIdCommand.Connection = connection;
                reportIdCommand.CommandText = "SELECT MAX(ReportId) FROM Zen_Canvas_ReportIssued";
                using (reportIdCommand)
                {

                    lastReportId = reportIdCommand.ExecuteScalar().ToString();
                }
            }
            string canvasUrl = "";
            using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
            {
                connection.Open();
                SqlCommand quizCommand = new SqlCommand();
                quizCommand.Connection = connection;
                quizCommand.CommandText = "SELECT DISTINCT Course_ID, Quiz_ID FROM Zen_Canvas_QuizResults WHERE StartedAt IS NULL AND FinishedAt IS NULL";
                using (quizCommand)
                {

                    // ExecuteScalar returns null when no pending pair exists, so the
                    // null-conditional keeps this step from throwing.
                    canvasUrl = quizCommand.ExecuteScalar()?.ToString();
                }
            }
            Asi.iBO.CCrypto crypto = new CCrypto();
            string accessToken = String.Empty;
            using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
            {
                connection.Open();
                SqlCommand settingsCommand = new SqlCommand();
                settingsCommand.Connection = connection;
                settingsCommand.CommandText = "SELECT * FROM Zen_Canvas_Settings";
                using (settingsCommand)
                {
                    using (SqlDataReader reader = settingsCommand.ExecuteReader())
                    {
                        // If the settings table holds several rows, the URL and token from the
                        // last row read are the ones used.
                        while (reader.Read())
                        {

                            canvasUrl = reader["url"].ToString();
                             // The stored token is encrypted and is decrypted with CCrypto before
                             // it goes into the Authorization header.
                             accessToken = crypto.Decrypt(reader["token"].ToString());
                        }
                    }
                }
            }
            // MultipleActiveResultSets is switched on because the stored procedure runs on this
            // same connection while the quiz reader is still open.
            using (SqlConnection connection = new SqlConnection(new SqlConnectionStringBuilder(iboAdmin.ConnectionString) { MultipleActiveResultSets = true }.ConnectionString))
            {
                connection.Open();
                SqlCommand quizzesCommand = new SqlCommand();
                quizzesCommand.Connection = connection;
                quizzesCommand.CommandText = "SELECT DISTINCT Course_ID,Quiz_ID FROM Zen_Canvas_QuizResults WHERE StartedAt IS NULL AND FinishedAt IS NULL";
                using (quizzesCommand)
                {

                    using (SqlDataReader reader = quizzesCommand.ExecuteReader())
                    {
                        while(reader.Read())
                        {

                        // For example, course 12 and quiz 34 give the base URL followed by
                        // /api/v1/courses/12/quizzes/34/submissions.
                        var url = canvasUrl+ "/api/v1/courses/" + reader[0].ToString() + "/quizzes/" + reader[1].ToString() + "/submissions";

                        var client = new RestClient(url);
                        var request = new RestRequest(Method.GET);
                            request.AddHeader("authorization", "Bearer " + accessToken); //Get token from database

                            IRestResponse response = client.Execute(request);
                        // A failed request for one pair is skipped silently and the loop moves on,
                        // so nothing is stored for it.
                        if (!response.IsSuccessful) continue;
                        SqlCommand cmd = new SqlCommand();
                        //insertion to database
                        cmd.Connection = connection;
                        cmd.CommandText = "Zen_Canvas_Quiz_DetailsByCourse";
                        cmd.CommandType = CommandType.StoredProcedure;

                        using (cmd)
                        {
                            // The response body is wrapped under a "root" property and converted
                            // with "root" as the root element name, so the procedure receives one
                            // well-formed XML document even when the JSON has several top-level
                            // members.
                            cmd.Parameters.AddWithValue("@xml", JsonConvert.DeserializeXmlNode("{\"root\":" + response.Content + "}", "root").OuterXml);
                                cmd.ExecuteNonQuery();
                            }

                        }
                    }
                }
            }

            //For canvas
        }
        /// <summary>
        /// Builds a RestResponse with empty Content without sending any request.
        /// </summary>
        public IRestResponse Execute()
        {
            var ret = new RestResponse();
            ret.Content = "";
            return ret;
        }
    }
}
