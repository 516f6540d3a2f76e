/*
 * Uploads files to a SharePoint site over its REST API with an app-only bearer token and records
 * each successful upload in a local table. The constructor gets the token. It reuses the encrypted
 * token cached in System_Params while the stored expiry is still in the future. Otherwise it finds
 * the realm from the site, requests a client-credentials token from the access control service and
 * caches it again. FileUpload sends that token, so it runs on a constructed instance; it posts the
 * file, logs the result and a session id, then checks the file out and back in. Every HTTP call
 * blocks on its task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Drarator.FlexibleFormz.Integrations.Sharepoint
{
    /// <summary>
    /// The token is resolved once per instance in the constructor and the fields are readonly, so a
    /// token that expires while an instance is alive is only replaced when a new instance is built.
    /// </summary>
    public class Sharepoint : IDisposable
    {
        private readonly string _url;
        private readonly string _accessToken;
        private readonly bool _spInitiated;
        private readonly DateTime _expiresOn;

        public Sharepoint()
        {
            if (_spInitiated)
            {
                return;
            }

            using (var cn = new System.Data.SqlClient.SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
            {
                cn.Open();

                // The pattern holds no wildcard characters, so LIKE here matches the one named
                // parameter.
                _url = new System.Data.SqlClient.SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharepoint.Settings.Url'", cn).ExecuteScalar()?.ToString();
                var storedExpiresOn = new System.Data.SqlClient.SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharepoint.Settings.ExpiresOn'", cn).ExecuteScalar();
                if (storedExpiresOn != null)
                {
                    // If the stored text does not parse, TryParse leaves _expiresOn at
                    // DateTime.MinValue, which is in the past, so the refresh branch below runs.
                    DateTime.TryParse(storedExpiresOn.ToString(), out _expiresOn);
                }
                else
                {
                    // No stored expiry means no usable cached token; a time one day back forces
                    // the refresh branch.
                    _expiresOn = DateTime.UtcNow.AddDays(-1);
                }

                // Example: a stored expiry of 10:00 with UtcNow at 10:05 takes the refresh path,
                // while 09:55 reuses the cached token.
                if (_expiresOn < DateTime.UtcNow)
                {
                    // Both rows are removed first because the refresh inserts fresh ones;
                    // otherwise each refresh would add another pair, and the ExecuteScalar reads
                    // take only the first row returned.
                    new System.Data.SqlClient.SqlCommand("DELETE FROM System_Params WHERE ParameterName IN ('Beltalia.WebToolz.Sharepoint.Settings.AccessToken','Beltalia.WebToolz.Sharepoint.Settings.ExpiresOn')", cn).ExecuteNonQuery();

                    var clientId = new System.Data.SqlClient.SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharepoint.Settings.ClientId'", cn).ExecuteScalar()?.ToString();
                    // The secret is kept encrypted and is decrypted with CCrypto just before it
                    // goes into the form post.
                    var clientSecret = new Asi.iBO.CCrypto().Decrypt(new System.Data.SqlClient.SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.Sharepoint.Settings.ClientSecret'", cn).ExecuteScalar()?.ToString());

                    string realm;
                    string clientIdOAuthHost;
                    using (var c = new HttpClient())
                    {
                        c.BaseAddress = new Uri("https://" + _url);
                        // The request carries an empty bearer token, and the realm and client_id
                        // are then read from the WWW-Authenticate header of the reply.
                        c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "");

                        using (var response = c.GetAsync("/_vti_bin/client.svc"))
                        {
                            response.Wait();

                            // Example: a header of Bearer realm="R",client_id="C" splits into
                            // Bearer realm="R" and client_id="C"; splitting each on '=' and
                            // removing quotes gives R and C. If no part starts with the prefix,
                            // First throws and construction fails.
                            var wwwAuthenticateParts = response.Result.Headers.WwwAuthenticate.ToString().Split(',');
                            realm = wwwAuthenticateParts.First(p => p.StartsWith("Bearer realm"))?.Split('=')?[1].Replace("\"", string.Empty);
                            clientIdOAuthHost = wwwAuthenticateParts.First(p => p.StartsWith("client_id"))?.Split('=')?[1].Replace("\"", string.Empty);
                        }
                    }

                    using (var client = new HttpClient())
                    {
                        client.BaseAddress = new Uri("https://accounts.accesscontrol.windows.net");
                        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));
                        // resource is issuer client id, slash, site address, @, realm, giving
                        // C/<_url>@R with the values from the example above.
                        var formData = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
                        {
                            new KeyValuePair<string, string>("grant_type", "client_credentials"),
                            new KeyValuePair<string, string>("client_id", clientId),
                            new KeyValuePair<string, string>("client_secret", clientSecret),
                            new KeyValuePair<string, string>("resource", clientIdOAuthHost +"/" + _url + "@" + realm),
                        });

                        // The token endpoint path is scoped by the realm, for example
                        // /R/tokens/OAuth/2.
                        var response = client.PostAsync("/" + realm + "/tokens/OAuth/2", formData);
                        response.Wait();
                        var responseString = response.Result.Content.ReadAsStringAsync().Result;
                        var tokenResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonClasses.OAuthResponse>(responseString);
                        _accessToken = tokenResponse.access_token;

                        //save accesstoken
                        using (var cmd = new System.Data.SqlClient.SqlCommand("INSERT INTO [dbo].[System_Params]\n" +
                                                            "                                                            ([ParameterName]\n" +
                                                            "                                                            ,[LongValue])\n" +
                                                            "                                                        VALUES\n" +
                                                            "                                                        ('Beltalia.WebToolz.Sharepoint.Settings.AccessToken'\n" +
                                                            "                                                        ,@AccessToken\n" +
                                                            "                                                        )", cn))
                        {
                            // Stored encrypted in LongValue, matching the CCrypto.Decrypt used
                            // when the cached token is read back in the else branch.
                            cmd.Parameters.AddWithValue("@AccessToken", new Asi.iBO.CCrypto().Encrypt(tokenResponse.access_token));
                            cmd.ExecuteNonQuery();
                        }

                        //save accesstoken valid till
                        using (var cmd = new System.Data.SqlClient.SqlCommand("INSERT INTO [dbo].[System_Params]\n" +
                                                            "                                                            ([ParameterName]\n" +
                                                            "                                                            ,[ShortValue])\n" +
                                                            "                                                        VALUES\n" +
                                                            "                                                        ('Beltalia.WebToolz.Sharepoint.Settings.ExpiresOn'\n" +
                                                            "                                                        ,@ExpiresOn\n" +
                                                            "                                                        )", cn))
                        {
                            // expires_on arrives as an epoch number. It is converted to a DateTime
                            // and stored in ShortValue, the text that DateTime.TryParse reads at
                            // the top of the next construction.
                            cmd.Parameters.AddWithValue("@ExpiresOn", Library.EpochTimeExtensions.ToDateTimeFromEpoch(tokenResponse.expires_on));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    // Reuses the cached token; this read uses = instead of LIKE but selects the
                    // same single row the refresh wrote.
                    _accessToken = new Asi.iBO.CCrypto().Decrypt(new System.Data.SqlClient.SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName = 'Beltalia.WebToolz.Sharepoint.Settings.AccessToken'", cn).ExecuteScalar()?.ToString());
                }

                _spInitiated = true;
            }
        }

        /*Returns an empty string on successful upload or the error message
        https://docs.microsoft.com/en-us/sharepoint/dev/sp-add-ins/working-with-folders-and-files-with-rest
        */
        public string FileUpload(string webToolzUniqueId, string subsite, string folder, string fileName, ByteArrayContent file, string overwrite)
        {
            using (var c = new HttpClient())
            {
                // A given subsite becomes part of the base address, so the _api calls target that
                // subsite's web.
                c.BaseAddress = new Uri("https://" + _url + (string.IsNullOrEmpty(subsite) ? "" : ("/" + subsite)));
                c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
                c.DefaultRequestHeaders.Add("Accept", "application/json;odata=verbose");

                // folder is appended right after the subsite, so it should begin with '/'; subsite
                // hr and folder /Shared Docs give /hr/Shared%20Docs after ODataPath.
                var folderPath = ODataPath((string.IsNullOrEmpty(subsite) ? "" : "/" + subsite) + folder);
                var fileNameLiteral = ODataName(fileName);

                // overwrite is placed into the URL as given, so the caller must pass the literal
                // text the API expects, such as true or false.
                var url = $"{c.BaseAddress}/_api/web/GetFolderByServerRelativeUrl('{folderPath}')/Files/add(url='{fileNameLiteral}',overwrite={overwrite})";

                // The ByteArrayContent goes out as the raw request body, with whatever headers the
                // caller set on it.
                using (var uploadTask = c.PostAsync(url, file))
                {
                    uploadTask.Wait();
                    var uploadResponseText = uploadTask.Result.Content.ReadAsStringAsync().Result;
                    // The reply text is parsed twice: first as a success shape, and if d is null,
                    // again as an error shape.
                    var uploadResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonClasses.FileUploadResponse>(uploadResponseText);

                    // Only a non-null d in the JSON counts as success; the HTTP status code is not
                    // examined.
                    if (uploadResponse.d != null)
                    {
                        using (var cn = new System.Data.SqlClient.SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
                        {
                            cn.Open();

                            using (var cmd = new System.Data.SqlClient.SqlCommand())
                            {
                                cmd.Connection = cn;
                                cmd.CommandText = @"
                                    INSERT INTO [dbo].[tblZen_WT_Sharepoint_UploadedFiles]
                                                ([WtUniqueId]
                                                ,[LoggedInImisId]
                                                ,[SpUniqueID]
                                                ,[Subsite]
                                                ,[FileName]
                                                ,[FolderName]
                                                ,[CreatedOn]
                                                ,[LastModifiedOn])
                                            VALUES
                                                (@WtUniqueId
                                                ,@iMISID
                                                ,@SpID
                                                ,@Subsite
                                                ,@FileName
                                                ,@FolderName
                                                ,@CreatedOn
                                                ,@ModifiedOn)
                                    ";
                                // The row links the form's unique id and the logged-in user to
                                // SharePoint's UniqueId, subsite, names and timestamps.
                                cmd.Parameters.AddWithValue("@WtUniqueId", webToolzUniqueId);
                                cmd.Parameters.AddWithValue("@iMISID", Asi.Security.Utility.SecurityHelper.GetLoggedInUser());
                                cmd.Parameters.AddWithValue("@SpID", uploadResponse.d.UniqueId);
                                cmd.Parameters.AddWithValue("@Subsite", subsite);
                                cmd.Parameters.AddWithValue("@FileName", fileName);
                                cmd.Parameters.AddWithValue("@FolderName", folder);
                                cmd.Parameters.AddWithValue("@CreatedOn", uploadResponse.d.TimeCreated);
                                cmd.Parameters.AddWithValue("@ModifiedOn", uploadResponse.d.TimeLastModified);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        //store this in session for use on form submit
                        System.Web.HttpContext.Current.Session["Zen.WT.Sharepoint.FileId"] = uploadResponse.d.UniqueId;

                        //check the uploaded file out and back in
                        using (var chout = c.PostAsync($"{c.BaseAddress}/_api/web/GetFileByServerRelativeUrl('{folderPath}/{fileNameLiteral}')/CheckOut()", null))
                        {
                            // The check-out and check-in replies are awaited but not inspected, so
                            // FileUpload returns an empty string even if either step is refused.
                            chout.Wait();
                        }
                        // The check-in comment goes through ODataName like the path, so any quote
                        // in the user id is doubled and stays inside the quoted literal.
                        using (var chin = c.PostAsync($"{c.BaseAddress}/_api/web/GetFileByServerRelativeUrl('{folderPath}/{fileNameLiteral}')/CheckIn(comment='{ODataName("Uploaded by iMIS ID " + Asi.Security.Utility.SecurityHelper.GetLoggedInUser())}',checkintype=0)", null))
                        {
                            chin.Wait();
                        }
                    }
                    else
                    {
                        // Clearing the key means a failed upload replaces any id left by an
                        // earlier successful upload in the same session.
                        System.Web.HttpContext.Current.Session["Zen.WT.Sharepoint.FileId"] = string.Empty;
                        var jsonError = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonClasses.FileUploadResponseError>(uploadResponseText);
                        // If the error body lacks error, message or value, this line throws
                        // NullReferenceException and no message is returned.
                        return jsonError.error.message.value;
                    }

                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Makes a value fit inside a quoted OData string literal in a URL: null becomes empty,
        /// single quotes are doubled, then the result is percent-encoded. Example: it's a b becomes
        /// it''s a b and then has its spaces encoded as %20.
        /// </summary>
        private static string ODataName(string value)
        {
            return Uri.EscapeDataString((value ?? string.Empty).Replace("'", "''"));
        }

        /// <summary>
        /// Encodes each segment on its own so the '/' separators survive. Example: /hr/My Docs
        /// splits into an empty segment, hr and My Docs, and rejoins as /hr/My%20Docs, the empty
        /// first segment keeping the leading slash.
        /// </summary>
        private static string ODataPath(string value)
        {
            return string.Join("/", (value ?? string.Empty).Split('/').Select(ODataName));
        }

        /// <summary>
        /// Nothing to release: each HttpClient and SqlConnection the class creates is disposed
        /// inside the method that made it.
        /// </summary>
        public void Dispose()
        {

        }

    }
}
