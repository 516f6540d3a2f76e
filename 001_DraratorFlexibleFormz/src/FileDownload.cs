/*
 * HTTP handler that serves one-shot downloads chosen by the FileId query value. The DownloadType
 * value decides the source: a file path stored in one table, or a name, content type and byte
 * array stored in another. In both cases the entry is deleted right after it is read, so a second
 * request for the same id finds nothing and returns an empty response.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.IO;
using Asi.iBO;
using System.Data;

namespace Drarator.FlexibleFormz
{
    public class FileDownload : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {

            string filePath = string.Empty;
            string downloadType = context.Request.QueryString["DownloadType"];

            // Without a FileId the handler writes nothing.
            if (string.IsNullOrEmpty(context.Request.QueryString["FileId"])) return;

            // A blank or missing DownloadType, or "File" in any letter case, selects the
            // file-system table; any other value selects the byte-array table.
            if (string.IsNullOrWhiteSpace(downloadType) || downloadType.Equals("File", StringComparison.InvariantCultureIgnoreCase))
            {
                using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = connection;
                    cmd.CommandType = CommandType.Text;
                    using (cmd)
                    {
                        cmd.CommandText = "SELECT FilePath FROM tblZen_WT_FileDownloadFromFileSystem WHERE ID = @ID";
                        cmd.Parameters.AddWithValue("@ID", context.Request.QueryString["FileId"]);
                        // When no row matches, ExecuteScalar returns null and the cast leaves
                        // filePath null.
                        filePath = (string)cmd.ExecuteScalar();

                        // The same command and @ID parameter are reused, so the delete hits the
                        // entry just read; it runs before the file is sent.
                        cmd.CommandText = "DELETE FROM tblZen_WT_FileDownloadFromFileSystem WHERE ID = @ID";
                        cmd.ExecuteNonQuery();
                    }
                }
                if (string.IsNullOrEmpty(filePath)) return;

                FileInfo file = new FileInfo(filePath);
                context.Response.Buffer = true;
                context.Response.Charset = "";
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                // The MIME type comes from the file extension, for example ".pdf" from a path
                // ending in "report.pdf".
                context.Response.ContentType = MimeTypes.MimeTypeMap.GetMimeType(Path.GetExtension(file.Name));
                context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + file.Name + "\"; ");
                // TransmitFile writes the file from disk to the response without loading it into a
                // byte array first.
                context.Response.TransmitFile(filePath);
            }
            else
            {
                string contentType = string.Empty;
                string filename = string.Empty;
                byte[] byteData = null;
                using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = connection;
                    cmd.CommandType = CommandType.Text;
                    using (cmd)
                    {
                        cmd.CommandText = @"SELECT 
                                                 ContentType
                                                ,FileName
                                                ,ByteArray FROM tblZen_WT_FileDownloadByteArray WHERE ID = @ID";
                        cmd.Parameters.AddWithValue("@ID", context.Request.QueryString["FileId"]);
                        using (SqlDataReader sdr = cmd.ExecuteReader())
                        {
                            if (sdr.HasRows)
                            {
                                // If several rows share the ID, the values from the last row read
                                // are kept.
                                while (sdr.Read())
                                {
                                    contentType = sdr["ContentType"].ToString();
                                    filename = sdr["FileName"].ToString();
                                    byteData = (byte[])sdr["ByteArray"];
                                }
                            }
                        }
                        // The delete runs whether or not a row was found.
                        cmd.CommandText = "DELETE FROM tblZen_WT_FileDownloadByteArray WHERE ID = @ID";
                        cmd.ExecuteNonQuery();
                    }
                }
                // A missing entry leaves byteData null and the response empty.
                if (byteData == null) return;

                context.Response.Buffer = true;
                context.Response.Charset = "";
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                context.Response.ContentType = contentType;
                context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + filename + "\"");
                context.Response.BinaryWrite(byteData);
            }
        }

        public bool IsReusable
        {
            get
            {
                // Returning false tells ASP.NET to create a new handler instance for each request.
                return false;
            }
        }
    }
}
