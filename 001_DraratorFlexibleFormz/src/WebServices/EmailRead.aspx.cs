using System;
using System.Data.SqlClient;
using System.Web.UI;
using Asi;
using Asi.iBO;

namespace Drarator.FlexibleFormz.WebServices
{
    /// <summary>
    /// The read tracker that every HTML e-mail links to: sets [MessageReadOn] of the e-mail's token in
    /// tblZen_WT_SendEmail_Log the first time, and answers an empty image whatever happens.
    /// </summary>
    public class EmailRead : Page
    {
        // A transparent GIF of one pixel.
        private static readonly byte[] EmptyImage = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                using (var con = new SqlConnection(iboAdmin.ConnectionString))
                using (var command = new SqlCommand("UPDATE [dbo].[tblZen_WT_SendEmail_Log] SET [MessageReadOn] = GETDATE() WHERE [Token] = @Token AND [MessageReadOn] IS NULL", con))
                {
                    command.Parameters.AddWithValue("@Token", Request.QueryString["token"] ?? string.Empty);
                    con.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception err)
            {
                AsiLogger.GetLogger("Beltalia.WebToolz.SendEmailControl").Error("Setting MessageReadOn in tblZen_WT_SendEmail_Log: " + err.Message);
            }

            Response.Clear();
            Response.ContentType = "image/gif";
            Response.BinaryWrite(EmptyImage);
            Response.End();
        }
    }
}
