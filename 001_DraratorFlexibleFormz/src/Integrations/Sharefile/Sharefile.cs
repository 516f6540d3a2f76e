/*
 * Connects to ShareFile with settings read from System_Params, creates folders described in XML,
 * and uploads files, recording both in SQL tables. The constructor runs the OAuth password grant
 * and points the client at the account's base URI, so an instance is ready to use once it is
 * built. CreateFolders parses the XML and calls AddFolder for each Folder element. AddFolder looks
 * folders up by semantic path in tblZen_WT_ShareFile_Folders through GetFolderUrl, creating or
 * registering them only when no row matches, and StoreFolderInImis writes each row. FileUpload
 * resolves the target folder by id or path, uploads the bytes, puts the new file id in session,
 * and inserts or updates the tracking rows and their additional fields. Failures come back as
 * strings or session values rather than as exceptions.
 */
using ShareFile.Api.Client;
using ShareFile.Api.Client.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using Asi.Security.Utility;
using System.IO;
using Newtonsoft.Json;
using Asi.iBO;
using System.Xml.Linq;

namespace Drarator.FlexibleFormz.Integrations.Sharefile
{
    public class Sharefile
    {
        /// <summary>
        /// Set only in the constructor; after that its BaseUri is the account URI taken from the
        /// token, not apiUrl.
        /// </summary>
        private readonly ShareFileClient _sfClient;

        /// <summary>
        /// Reads all seven settings over one connection and waits for the password grant. Nothing
        /// here catches, so a failing query, decryption or grant throws out of the constructor and
        /// no instance is made.
        /// </summary>
        public Sharefile()
        {

            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();

                SqlCommand cmdApiUrl = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharefile.ApiUrl'", conn);
                // ExecuteScalar gives null when no row matches, and ?.ToString() passes that null
                // on. A NULL column value gives an empty string instead.
                string apiUrl = cmdApiUrl.ExecuteScalar()?.ToString();

                SqlCommand cmdUserName = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharefile.Username'", conn);
                string username = cmdUserName.ExecuteScalar()?.ToString();

                SqlCommand cmdPassword = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharefile.Password'", conn);
                CCrypto crypto = new CCrypto();
                // The password, client id and client secret are read from LongValue and passed
                // through Decrypt. The other settings are plain ShortValue text.
                string password = crypto.Decrypt(cmdPassword.ExecuteScalar()?.ToString());

                SqlCommand cmdApplicationControlPlane = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharefile.ApplicationControlPlane'", conn);
                string applicationControlPlane = cmdApplicationControlPlane.ExecuteScalar()?.ToString();

                SqlCommand cmdClientId = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharefile.ClientId'", conn);
                string clientId = crypto.Decrypt(cmdClientId.ExecuteScalar()?.ToString());

                SqlCommand cmdClientSecret = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharefile.ClientSecret'", conn);
                string clientSecret = crypto.Decrypt(cmdClientSecret.ExecuteScalar()?.ToString());

                SqlCommand cmdSubDomain = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharefile.Subdomain'", conn);
                string subdomain = cmdSubDomain.ExecuteScalar()?.ToString();

                // OAuthService is handed this client, so the client has to exist before the grant
                // is requested.
                this._sfClient = new ShareFileClient(apiUrl);
                var oauthService = new OAuthService(_sfClient, clientId, clientSecret);
                // GetAwaiter().GetResult() blocks until the async grant finishes. A failure then
                // surfaces as the original exception rather than wrapped in an AggregateException.
                var token = oauthService.PasswordGrantAsync(username, password, subdomain, applicationControlPlane).GetAwaiter().GetResult();
                _sfClient.AddOAuthCredentials(token);
                // From here on, requests go to the URI the token carries.
                _sfClient.BaseUri = token.GetUri();


            };
        }
        /// <summary>
        /// Returns a list of error messages, which is empty when every folder was found or created.
        /// A parse failure, or a document with no ParentSemanticPath or no FolderName anywhere,
        /// returns a single message before any folder is touched. After that, each Folder element
        /// is handled on its own, so one failing folder does not stop the ones after it.
        /// </summary>
        public List<string> CreateFolders(string foldersXmlString)
        {
            XDocument xDoc = new XDocument();
            try
            {
                xDoc = XDocument.Parse(foldersXmlString);
            }
            catch(Exception ex)
            {
                return new List<string>{"ShareFile Create Folders XML: " + ex.Message};
            }

            // This only checks that both element names occur somewhere in the document. A Folder
            // element that lacks one of them still reaches AddFolder, with null for that value.
            if (!xDoc.Descendants("ParentSemanticPath").Any() || !xDoc.Descendants("FolderName").Any())
            {
                return new List<string> { "ShareFile Create Folders XML not valid." };
            }
            var errors = new List<string>();
            // Example: a Folder holding ParentSemanticPath "/A", FolderName "B" and ID "7" leads
            // to "/A/B" being created with ImisId 7. A Folder without an ID is stored with a NULL
            // ImisId. The root element's name is not checked.
            foreach (var newFolder in xDoc.Descendants("Folder"))
            {
                string error = AddFolder(newFolder.Element("ParentSemanticPath")?.Value, newFolder.Element("FolderName")?.Value, newFolder.Element("ID")?.Value);
                if (!string.IsNullOrEmpty(error))
                    errors.Add(error);
            }
            return errors;
        }

        /// <summary>
        /// Makes sure the parent path has a row in the folder table, then creates folderName under
        /// it unless a row for the child path already exists. Returns an empty string on success or
        /// an error message otherwise. Any exception from ShareFile or the database is caught and
        /// returned as text.
        /// </summary>
        private string AddFolder(string parentSemanticPath, string folderName, string iMisId)
        {
            try
            {
                // The parent's URL is looked up in the table first. ShareFile is asked only when
                // no row matches, so the parent is registered on first use and later calls skip
                // the API lookup.
                string url = GetFolderUrl(parentSemanticPath);
                string error = string.Empty;
                if (string.IsNullOrEmpty(url))
                {
                    // Creator and Parent are expanded because the insert below reads Creator.Id
                    // and Parent.Id. The cast assumes the path names a folder; any other item type
                    // throws, and the catch turns that into an error string.
                    var folder = (ShareFile.Api.Client.Models.Folder)_sfClient.Items.ByPath(parentSemanticPath).Expand("Creator").Expand("Parent").Execute();
                    url = folder.url.AbsoluteUri;
                    // The root is stored as Name "/" with an empty parent path, the form
                    // GetFolderUrl's first CASE branch matches; any other folder takes the path
                    // above it as its parent path, so "/A/B" is stored as ("/A", "B").
                    error = StoreFolderInImis(folder.Id, parentSemanticPath == "/" ? "/" : folder.Name, folder.Parent.Id, parentSemanticPath == "/" ? "" : parentSemanticPath.Substring(0, Math.Max(parentSemanticPath.LastIndexOf('/'), 1)), folder.url.AbsoluteUri, folder.Creator.Id, folder.CreationDate, iMisId);
                    // A failed parent insert returns here, so no child is created under a parent
                    // that has no row.
                    if (!string.IsNullOrEmpty(error))
                        return error;
                }
                // The child path is built the way GetFolderUrl composes paths: parent "/" with
                // name "B" gives "/B", and parent "/A" gives "/A/B". If a row matches, the folder
                // already exists, nothing is sent to ShareFile, and the call succeeds.
                if (string.IsNullOrEmpty(GetFolderUrl(parentSemanticPath + (parentSemanticPath == "/"? string.Empty: "/") + folderName)))
                {
                    // url is the parent's AbsoluteUri, taken either from the table or from the
                    // lookup just made.
                    var createdFolder = _sfClient.Items.CreateFolder(new Uri(url), new ShareFile.Api.Client.Models.Folder { Name = folderName }).Execute();
                    // The new item is fetched again with Creator and Parent expanded, because the
                    // row needs both ids.
                    ShareFile.Api.Client.Models.Item addedFolder = _sfClient.Items.Get(createdFolder.url).Expand("Creator").Expand("Parent").Execute();
                    // The row stores the caller's parentSemanticPath unchanged, so a later
                    // GetFolderUrl call with the path tested above finds it.
                    error = StoreFolderInImis(addedFolder.Id, addedFolder.Name, addedFolder.Parent.Id, parentSemanticPath, addedFolder.url.AbsoluteUri, addedFolder.Creator.Id, addedFolder.CreationDate, iMisId);
                    if (!string.IsNullOrEmpty(error))
                        return error;
                }
                
            }
            catch (Exception ex)
            {
                // The prefix separates ShareFile and lookup failures from insert failures, which
                // StoreFolderInImis returns with its own prefix.
                return "Sharefile add folder: " + ex.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Inserts one folder row on its own connection; the stored AbsoluteUri is what both lookup
        /// helpers later return. It makes no existence check of its own, and AddFolder calls it
        /// only after GetFolderUrl found no row. Returns an empty string on success or a prefixed
        /// error message.
        /// </summary>
        private string StoreFolderInImis(string folderId, string name, string parentId, string parentSemanticPath, string urlPath, string creatorId, DateTime? creationDate, string iMisId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = @"
                                    INSERT INTO [dbo].[tblZen_WT_ShareFile_Folders]
                                           ([FolderId]
                                           ,[Name]
                                           ,[ParentId]
                                           ,[ParentSemanticPath]
                                           ,[AbsoluteUri]
                                           ,[CreatorId]
                                           ,[CreationDate]
                                           ,[ImisId])
                                     VALUES
                                           (@FolderId
                                           ,@Name
                                           ,@ParentId
                                           ,@ParentSemanticPath
                                           ,@UrlPath
                                           ,@CreatorId
                                           ,@CreationDate
                                           ,@imisid)
                                    ";
                        cmd.Parameters.AddWithValue("@FolderId", folderId);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@ParentId", parentId);
                        cmd.Parameters.AddWithValue("@ParentSemanticPath", parentSemanticPath);
                        // @UrlPath fills the AbsoluteUri column; the parameter and column names
                        // differ.
                        cmd.Parameters.AddWithValue("@UrlPath", urlPath);
                        cmd.Parameters.AddWithValue("@CreatorId", creatorId);
                        // A missing creation date or iMIS id is stored as NULL.
                        cmd.Parameters.AddWithValue("@CreationDate", creationDate ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@imisid", iMisId ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                };
            }
            catch (Exception ex)
            {
                return "Sharefile add folder table insert: " + ex.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the stored AbsoluteUri for a ShareFile folder id, or null when no row matches.
        /// It does not catch, so a database error reaches FileUpload's catch.
        /// </summary>
        private string GetFolderUrlByFolderId(string folderId)
        {
            string url = string.Empty;
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = @"
                                    SELECT [AbsoluteUri]
                                      FROM [tblZen_WT_ShareFile_Folders] 
                                      WHERE FolderId = @FolderId";
                    cmd.Parameters.AddWithValue("@FolderId", folderId);
                    url = cmd.ExecuteScalar()?.ToString();
                }
            };
            return url;
        }

        private string GetFolderUrl(string semanticPath)
        {
            string url = string.Empty;
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    // The CASE branches rebuild a path from a row: the root row ('', '/') gives
                    // "/", ('/', 'A') gives "/A", and ('/A', 'B') gives "/A/B". These match how
                    // AddFolder stores rows and builds its lookup paths.
                    cmd.CommandText = @"
                                    SELECT [AbsoluteUri]
                                      FROM [tblZen_WT_ShareFile_Folders] 
                                      WHERE 
                                      CASE 
	                                    WHEN ParentSemanticPath = '' AND Name = '/' THEN '/'
	                                    WHEN ParentSemanticPath = '/' THEN '/' + Name 
	                                    ELSE ParentSemanticPath + '/' + Name 
                                      END = @Path
                                    ";
                    // The equality test follows the database collation, so whether case matters
                    // depends on the server's settings.
                    cmd.Parameters.AddWithValue("@Path", semanticPath);
                    url = cmd.ExecuteScalar()?.ToString();
                }
            };
            return url;
        }

        /// <summary>
        /// Uploads fileBytes and records the upload, always returning an empty string. The outcome
        /// goes to session instead: on success Zen.WT.Sharefile.FileId holds the new file id, and
        /// on any exception FileId is blanked and Zen.WT.Sharefile.Error gets the message. A
        /// request with HttpContext.Current and a session is therefore needed.
        /// </summary>
        public string FileUpload(string semanticFolderPath, string folderId, string fileName, byte[] fileBytes,
          string details = "", string addtionalFields = "", bool overwrite = true)
        {
            try
            {
                // A non-blank folderId wins and semanticFolderPath is ignored; a blank id falls
                // back to the path. If the lookup finds no row, url is null or empty, new Uri(url)
                // throws, and control goes to the catch.
                string url = string.IsNullOrWhiteSpace(folderId) ? string.Empty : GetFolderUrlByFolderId(folderId);
                if(string.IsNullOrWhiteSpace(folderId))
                    url = GetFolderUrl(semanticFolderPath);
                // Read once and used as the edit time in every write except the main insert, which
                // takes all its times from the file's CreationDate.
                DateTime addedOn = DateTime.Now;
                
                using (Stream memStream = new MemoryStream(fileBytes))
                {
                    // FileSize is the stream length, which equals fileBytes.Length.
                    var uploadRequest = new UploadSpecificationRequest
                    {
                        FileName = fileName,
                        FileSize = memStream.Length,
                        Details = details,
                        Parent = new Uri(url),
                        Overwrite = overwrite
                    };
                   
                    // Start upload process
                    var uploader = _sfClient.GetFileUploader(uploadRequest, memStream);

                    // Upload it
                    var uploadResult = uploader.Upload();
                    // Nothing is recorded unless the uploader reports an item with an id, and only
                    // the first result is used. An empty result leaves session untouched and still
                    // returns an empty string.
                    if (uploadResult.Any() && !string.IsNullOrEmpty(uploadResult.FirstOrDefault().Id))
                    {
                        // The file is fetched with Creator expanded because the tracking row needs
                        // the creator id, the item URL and CreationDate.
                        var file = _sfClient.Items.Get(_sfClient.Items.GetEntityUriFromId(uploadResult.FirstOrDefault().Id)).Expand("Creator").Execute();
                        // Session is set before the database writes, so a later database failure
                        // resets it to an empty string in the catch.
                        System.Web.HttpContext.Current.Session["Zen.WT.Sharefile.FileId"] = uploadResult.FirstOrDefault().Id;

                        using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
                        {
                            conn.Open();
                            using (SqlCommand cmdExist = new SqlCommand())
                            {
                                cmdExist.Connection = conn;
                                // The result decides between inserting a new tracking row with its
                                // fields and updating the edit stamp of an existing one.
                                cmdExist.CommandText = "SELECT 1 FROM tblZen_WT_ShareFile_UploadedFiles WHERE FileId = @FileId";
                                cmdExist.Parameters.AddWithValue("@FileId", uploadResult.FirstOrDefault().Id);
                                // Nested commands run on the same connection while this reader is
                                // open, which SqlClient allows only when the connection string
                                // enables MultipleActiveResultSets.
                                using (SqlDataReader reader = cmdExist.ExecuteReader())
                                {
                                    if (!reader.HasRows)
                                    {
                                        using (SqlCommand cmd = new SqlCommand())
                                        {
                                            cmd.Connection = conn;
                                            cmd.CommandText = @"
                                            INSERT INTO [dbo].[tblZen_WT_ShareFile_UploadedFiles]
                                                        ([LoggedInImisId]
                                                        ,[FileId]
                                                        ,[FolderId]
                                                        ,[CreatorId]
                                                        ,[FileName]
                                                        ,[DisplayName]
                                                        ,[URL]
                                                        ,[CreationDate]
                                                        ,[AddedBy]
                                                        ,[AddedOn]
                                                        ,[EditedBy]
                                                        ,[EditedOn])
                                                    VALUES
                                                        (@iMISID
                                                        ,@SfID
                                                        ,@FolderId
                                                        ,@CreatorId
                                                        ,@FileName
                                                        ,@DisplayName
                                                        ,@URL
                                                        ,@CreationDate
                                                        ,@AddedBy
                                                        ,@AddedOn
                                                        ,@EditedBy
                                                        ,@EditedOn)
                                            ";
                                            cmd.Parameters.AddWithValue("@iMISID", SecurityHelper.GetLoggedInUser());
                                            cmd.Parameters.AddWithValue("@SfID", uploadResult.FirstOrDefault().Id);
                                            // FolderId comes from the upload result's ParentId,
                                            // not from the folderId argument.
                                            cmd.Parameters.AddWithValue("@FolderId", uploadResult.FirstOrDefault().ParentId);
                                            cmd.Parameters.AddWithValue("@FileName", uploadResult.FirstOrDefault().Filename);
                                            cmd.Parameters.AddWithValue("@CreatorId", file.Creator.Id);
                                            cmd.Parameters.AddWithValue("@DisplayName", uploadResult.FirstOrDefault().DisplayName);
                                            cmd.Parameters.AddWithValue("@URL", file.url.AbsoluteUri);
                                            cmd.Parameters.AddWithValue("@AddedBy", SecurityHelper.GetLoggedInUser());
                                            cmd.Parameters.AddWithValue("@AddedOn", file.CreationDate);
                                            cmd.Parameters.AddWithValue("@EditedBy", SecurityHelper.GetLoggedInUser());
                                            cmd.Parameters.AddWithValue("@EditedOn", file.CreationDate);
                                            cmd.Parameters.AddWithValue("@CreationDate", file.CreationDate);
                                            cmd.ExecuteNonQuery();
                                            if(!string.IsNullOrEmpty(addtionalFields))
                                            {
                                                // addtionalFields is a '|'-separated list of
                                                // name:value pairs: "Dept:Sales|Code:7" adds rows
                                                // (Dept, Sales) and (Code, 7). Only the first two
                                                // ':' parts are used, so a value containing ':' is
                                                // cut off there. An entry without ':' throws on [1];
                                                // the catch reports it after the earlier rows are
                                                // already written.
                                                foreach(var field in addtionalFields.Split('|'))
                                                {
                                                    using (SqlCommand cmdIns = new SqlCommand())
                                                    {
                                                        cmdIns.Connection = conn;
                                                        cmdIns.CommandText = @"
                                                            INSERT INTO [dbo].[tblZen_WT_ShareFile_UploadedFiles_Additionals]
                                                                        ([FileId]
                                                                        ,[FieldName]
                                                                        ,[FieldValue]
                                                                        ,AddedBy
                                                                        ,AddedOn
                                                                        ,EditedBy
                                                                        ,EditedOn)
                                                                    VALUES
                                                                        (@SfID
                                                                        ,@FieldName
                                                                        ,@FieldValue
                                                                        ,@AddedBy
                                                                        ,@AddedOn
                                                                        ,@EditedBy
                                                                        ,@EditedOn)
                                                            ";
                                                        cmdIns.Parameters.AddWithValue("@SfID", uploadResult.FirstOrDefault().Id);
                                                        cmdIns.Parameters.AddWithValue("@FieldName", field.Split(':')[0]);
                                                        cmdIns.Parameters.AddWithValue("@FieldValue", field.Split(':')[1]);
                                                        cmdIns.Parameters.AddWithValue("@AddedBy", SecurityHelper.GetLoggedInUser());
                                                        // Here the field rows take AddedOn from the file's
                                                        // CreationDate but EditedOn from addedOn.
                                                        cmdIns.Parameters.AddWithValue("@AddedOn", file.CreationDate);
                                                        cmdIns.Parameters.AddWithValue("@EditedBy", SecurityHelper.GetLoggedInUser());
                                                        cmdIns.Parameters.AddWithValue("@EditedOn", addedOn);
                                                        cmdIns.ExecuteNonQuery();
                                                    }
                                                }
                                            }

                                           
                                        }
                                    }
                                    else
                                    {
                                        // The existing row keeps its creation fields; only
                                        // EditedBy and EditedOn change. Then each field is
                                        // inserted or updated by name.
                                        using (SqlCommand cmd = new SqlCommand())
                                        {
                                            cmd.Connection = conn;
                                            cmd.CommandText = @"
                                            UPDATE [dbo].[tblZen_WT_ShareFile_UploadedFiles]
                                            SET EditedBy = @EditedBy,
                                                EditedOn = @EditedOn
                                            WHERE [FileId] = @SfID
                                            ";
                                            cmd.Parameters.AddWithValue("@SfID", uploadResult.FirstOrDefault().Id);
                                            cmd.Parameters.AddWithValue("@EditedBy", SecurityHelper.GetLoggedInUser());
                                            cmd.Parameters.AddWithValue("@EditedOn", addedOn);
                                            cmd.ExecuteNonQuery();

                                            if (!string.IsNullOrEmpty(addtionalFields))
                                            {
                                                foreach (var field in addtionalFields.Split('|'))
                                                {
                                                    using (SqlCommand cmdCheck = new SqlCommand())
                                                    {
                                                        cmdCheck.Connection = conn;
                                                        // Each field is matched by FileId and FieldName, so
                                                        // a name repeated in addtionalFields updates the row
                                                        // just written rather than adding a second one.
                                                        cmdCheck.CommandText = "SELECT 1 FROM tblZen_WT_ShareFile_UploadedFiles_Additionals WHERE FileId = @FileId AND FieldName= @FieldName";
                                                        cmdCheck.Parameters.AddWithValue("@FileId", uploadResult.FirstOrDefault().Id);
                                                        cmdCheck.Parameters.AddWithValue("@FieldName", field.Split(':')[0]);
                                                        using (SqlDataReader fieldsReader = cmdCheck.ExecuteReader())
                                                        {
                                                            if (!fieldsReader.HasRows)
                                                            {
                                                                using (SqlCommand cmdIns = new SqlCommand())
                                                                {
                                                                    cmdIns.Connection = conn;
                                                                    cmdIns.CommandText = @"
                                                                        INSERT INTO [dbo].[tblZen_WT_ShareFile_UploadedFiles_Additionals]
                                                                                    ([FileId]
                                                                                    ,[FieldName]
                                                                                    ,[FieldValue]
                                                                                    ,AddedBy
                                                                                    ,AddedOn
                                                                                    ,EditedBy
                                                                                    ,EditedOn)
                                                                                VALUES
                                                                                    (@SfID
                                                                                    ,@FieldName
                                                                                    ,@FieldValue
                                                                                    ,@AddedBy
                                                                                    ,@AddedOn
                                                                                    ,@EditedBy
                                                                                    ,@EditedOn)
                                                                        ";
                                                                    // A field first seen on a later upload gets addedOn
                                                                    // for both AddedOn and EditedOn.
                                                                    cmdIns.Parameters.AddWithValue("@SfID", uploadResult.FirstOrDefault().Id);
                                                                    cmdIns.Parameters.AddWithValue("@FieldName", field.Split(':')[0]);
                                                                    cmdIns.Parameters.AddWithValue("@FieldValue", field.Split(':')[1]);
                                                                    cmdIns.Parameters.AddWithValue("@AddedBy", SecurityHelper.GetLoggedInUser());
                                                                    cmdIns.Parameters.AddWithValue("@AddedOn", addedOn);
                                                                    cmdIns.Parameters.AddWithValue("@EditedBy", SecurityHelper.GetLoggedInUser());
                                                                    cmdIns.Parameters.AddWithValue("@EditedOn", addedOn);
                                                                    cmdIns.ExecuteNonQuery();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                using (SqlCommand cmdSfField = new SqlCommand())
                                                                {
                                                                    cmdSfField.Connection = conn;
                                                                    // Only the value and the edit stamp change; AddedBy
                                                                    // and AddedOn keep their first values.
                                                                    cmdSfField.CommandText = @"
                                                                        UPDATE [dbo].[tblZen_WT_ShareFile_UploadedFiles_Additionals]
                                                                        SET [FieldValue] = @FieldValue,
                                                                            EditedBy = @EditedBy,
                                                                            EditedOn = @EditedOn
                                                                        WHERE FileId = @SfId AND FieldName = @FieldName
                                                                        ";
                                                                    cmdSfField.Parameters.AddWithValue("@SfID", uploadResult.FirstOrDefault().Id);
                                                                    cmdSfField.Parameters.AddWithValue("@FieldName", field.Split(':')[0]);
                                                                    cmdSfField.Parameters.AddWithValue("@FieldValue", field.Split(':')[1]);
                                                                    cmdSfField.Parameters.AddWithValue("@EditedBy", SecurityHelper.GetLoggedInUser());
                                                                    cmdSfField.Parameters.AddWithValue("@EditedOn", addedOn);
                                                                    cmdSfField.ExecuteNonQuery();
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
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
                // Any failure from the folder lookup through the last insert ends up here. Each
                // command commits on its own, so writes made before the failure stay in place.
                System.Web.HttpContext.Current.Session["Zen.WT.Sharefile.FileId"] = string.Empty;
                System.Web.HttpContext.Current.Session["Zen.WT.Sharefile.Error"] = ex.Message;
            }
            // The return value carries no result; callers read the session keys instead.
            return string.Empty;
        }
    }

    
}
