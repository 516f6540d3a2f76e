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
         
            string quizid = "0";
            using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
            {
                connection.Open();
                SqlCommand cmdquizid = new SqlCommand();
                cmdquizid.Connection = connection;
                cmdquizid.CommandText = "SELECT MAX(ReportId) FROM Zen_Canvas_ReportIssued";
                using (cmdquizid)
                {

                    quizid = cmdquizid.ExecuteScalar().ToString();
                }
            }
            string urid = "";
            using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
            {
                connection.Open();
                SqlCommand cmdurl = new SqlCommand();
                cmdurl.Connection = connection;
                cmdurl.CommandText = "SELECT DISTINCT Course_ID, Quiz_ID FROM Zen_Canvas_QuizResults WHERE StartedAt IS NULL AND FinishedAt IS NULL";
                using (cmdurl)
                {

                    urid = cmdurl.ExecuteScalar()?.ToString();
                }
            }
            Asi.iBO.CCrypto objiBOCrypto = new CCrypto();
            string thetoken = String.Empty;
            using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
            {
                connection.Open();
                SqlCommand cmdurl = new SqlCommand();
                cmdurl.Connection = connection;
                cmdurl.CommandText = "SELECT * FROM Zen_Canvas_Settings";
                using (cmdurl)
                {
                    using (SqlDataReader reader = cmdurl.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            urid = reader["url"].ToString();
                             thetoken = objiBOCrypto.Decrypt(reader["token"].ToString());
                        }
                    }
                }
            }
            using (SqlConnection connection1 = new SqlConnection(new SqlConnectionStringBuilder(iboAdmin.ConnectionString) { MultipleActiveResultSets = true }.ConnectionString))
            {
                connection1.Open();
                SqlCommand cmdur = new SqlCommand();
                cmdur.Connection = connection1;
                cmdur.CommandText = "SELECT DISTINCT Course_ID,Quiz_ID FROM Zen_Canvas_QuizResults WHERE StartedAt IS NULL AND FinishedAt IS NULL";
                using (cmdur)
                {

                    using (SqlDataReader reader = cmdur.ExecuteReader())
                    {
                        while(reader.Read())
                        {

                        var url = urid+ "/api/v1/courses/" + reader[0].ToString() + "/quizzes/" + reader[1].ToString() + "/submissions";

                        var client = new RestClient(url);
                        var requesttwo = new RestRequest(Method.GET);
                            requesttwo.AddHeader("authorization", "Bearer " + thetoken); //Get token from database

                            IRestResponse response = client.Execute(requesttwo);
                        if (!response.IsSuccessful) continue;
                        SqlCommand cmd = new SqlCommand();
                        //insertion to database
                        cmd.Connection = connection1;
                        cmd.CommandText = "Zen_Canvas_Quiz_DetailsByCourse";
                        cmd.CommandType = CommandType.StoredProcedure;

                        using (cmd)
                        {
                            cmd.Parameters.AddWithValue("@xml", JsonConvert.DeserializeXmlNode("{\"root\":" + response.Content + "}", "root").OuterXml);
                                cmd.ExecuteNonQuery();
                            }

                        }
                    }
                }
            }

            //For canvas
        }
        public IRestResponse Execute()
        {
            var ret = new RestResponse();
            ret.Content = "";
            return ret;
        }
    }
}
