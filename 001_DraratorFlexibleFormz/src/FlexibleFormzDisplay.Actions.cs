using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Asi.iBO;
using DocuSign.eSign.Api;
using DocuSign.eSign.Client;
using DocuSign.eSign.Model;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        #region Dll Wrapper

        /// <summary>
        /// Calls the configured method (Dll = assembly and namespace, Class, Method) through Process
        /// and hands back its result as text. Values, when set, is passed as the one string argument.
        /// </summary>
        private string DllWrapper(CoDefinition.ControlCollection control)
        {
            object[] parameters = string.IsNullOrEmpty(control.Values) ? new object[0] : new object[] { control.Values };

            // Errors are not caught here, so they end in the catch of ExecuteStoredProcedure.
            return Process(control.Dll, control.Class, control.Method, parameters)?.ToString() ?? string.Empty;
        }

        #endregion

        #region D2L Grade and Single Sign On

        /// <summary>
        /// As with D2LGetAwardByCourseUserId, but fetches the grades of the first UserId in the
        /// first CourseId and stores them. Only a 200 response is stored.
        /// </summary>
        private void D2LGetGrade(string d2lXmlString)
        {
            if (!_d2lLicenseValid) return;
            XDocument d2lXml = D2LXml(d2lXmlString, "D2L Grade");
            if (d2lXml == null) return;

            string userId = d2lXml.Descendants("UserId").FirstOrDefault()?.Value;
            string courseId = d2lXml.Descendants("CourseId").FirstOrDefault()?.Value;

            RestSharp.IRestResponse response = D2LGet(d2lXml, "/GetGradesByUser?user_id=" + userId + "&orgUnitId=" + courseId);

            if (response.StatusCode == HttpStatusCode.OK)
                D2LStoreGrade(response.Content.ToString(), courseId, userId);
        }

        /// <summary>
        /// Asks the D2L service for a sign-on address for the first UserId (and CourseId, when
        /// given) and sends the browser there. Any other answer than 200 is shown as a warning.
        /// </summary>
        private void D2LSingleSignOn(string d2lXmlString)
        {
            if (!_d2lLicenseValid) return;
            XDocument d2lXml = D2LXml(d2lXmlString, "D2L Single Sign On");
            if (d2lXml == null) return;

            RestSharp.IRestResponse response = D2LGet(d2lXml, "/GetSingleSignOnUrl?user_id=" +
                                                              d2lXml.Descendants("UserId").FirstOrDefault()?.Value +
                                                              "&orgUnitId=" +
                                                              d2lXml.Descendants("CourseId").FirstOrDefault()?.Value);

            // The address may come back as plain text or as a JSON string in quotes.
            if (response.StatusCode == HttpStatusCode.OK)
                Response.Redirect(response.Content.Trim().Trim('"'), false);
            else
                _errorOutputs.Add("D2L Single Sign On: " + (int)response.StatusCode + " " + response.ErrorMessage);
        }

        /// <summary>
        /// The XML the procedure handed back, when it parses and holds Username, Password and Url;
        /// otherwise null, with the error added under the action's name.
        /// </summary>
        private XDocument D2LXml(string d2lXmlString, string name)
        {
            if (string.IsNullOrEmpty(d2lXmlString)) return null;

            XDocument d2lXml;

            try
            {
                d2lXml = XDocument.Parse(d2lXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Format("{0} XML: {1}<br>{2}", name, e.Message, e.InnerException));
                return null;
            }

            if (!d2lXml.Descendants("Username").Any() || !d2lXml.Descendants("Password").Any() ||
                !d2lXml.Descendants("Url").Any())
            {
                _errorOutputs.Add(name + " XML: Definition is not correct. Important tags are missing.");
                return null;
            }

            return d2lXml;
        }

        /// <summary>
        /// A GET of Url + pathAndQuery, signed in with the Username and decrypted Password the way
        /// the sibling D2L methods sign in.
        /// </summary>
        private RestSharp.IRestResponse D2LGet(XDocument d2lXml, string pathAndQuery)
        {
            string basicCredentials =
                Convert.ToBase64String(
                    Encoding.GetEncoding("ISO-8859-1")
                        .GetBytes(d2lXml.Descendants("Username").FirstOrDefault().Value + ":" +
                                  new CCrypto()
                                      .Decrypt(d2lXml.Descendants("Password").FirstOrDefault().Value)));

            var client = new RestSharp.RestClient(d2lXml.Descendants("Url").First().Value + pathAndQuery);

            var request = new RestSharp.RestRequest(RestSharp.Method.GET);
            request.AddHeader("cache-control", "no-cache");
            request.AddHeader("authorization", "Basic " + basicCredentials);

            return client.Execute(request);
        }

        #endregion

        #region DocuSign

        /// <summary>
        /// Signs in to DocuSign with the JWT grant from the settings in the XML: Url (the REST
        /// base, e.g. .../restapi), AuthServer (the OAuth host), IntegratorKey, UserId and the
        /// PrivateKey (encrypted like the other passwords). Answers null when a tag is missing.
        /// </summary>
        private ApiClient DocuSignApiClient(XDocument docuSignXml)
        {
            if (new[] { "Url", "AuthServer", "IntegratorKey", "UserId", "PrivateKey", "AccountId" }.Any(tag => !docuSignXml.Descendants(tag).Any()))
            {
                _errorOutputs.Add("DocuSign XML: Definition is not correct. Important tags are missing.");
                return null;
            }

            ApiClient apiClient = new ApiClient(docuSignXml.Descendants("Url").First().Value);
            // The token request puts the bearer header on the client's configuration.
            apiClient.RequestJWTUserToken(docuSignXml.Descendants("IntegratorKey").First().Value,
                docuSignXml.Descendants("UserId").First().Value,
                docuSignXml.Descendants("AuthServer").First().Value,
                Encoding.UTF8.GetBytes(new CCrypto().Decrypt(docuSignXml.Descendants("PrivateKey").First().Value)), 1);
            return apiClient;
        }

        /// <summary>
        /// Sends an envelope of the Document elements (Name, DocumentBase64, optional FileExtension)
        /// to the Signer elements (Email, Name, optional ClientUserId and AnchorString). When the
        /// control renders its signing panel (ReadOnly), the first signer signs in the panel and
        /// returns to ReturnUrl (default: this page); otherwise DocuSign e-mails the signers. The
        /// envelope id is kept in the session for a later download.
        /// </summary>
        private void DocuSignPostProcessing(CoDefinition.ControlCollection control, string docuSignXmlString)
        {
            if (!_docusignLicenseValid) return;

            try
            {
                XDocument docuSignXml = XDocument.Parse(docuSignXmlString);
                ApiClient apiClient = DocuSignApiClient(docuSignXml);
                if (apiClient == null) return;

                string accountId = docuSignXml.Descendants("AccountId").First().Value;

                EnvelopeDefinition envelope = new EnvelopeDefinition
                {
                    EmailSubject = docuSignXml.Descendants("EmailSubject").FirstOrDefault()?.Value ?? "Please sign this document",
                    Documents = docuSignXml.Descendants("Document").Select((document, i) => new Document
                    {
                        DocumentId = (i + 1).ToString(),
                        Name = document.Element("Name")?.Value ?? "Document" + (i + 1),
                        // Without an extension DocuSign takes the document for a PDF.
                        FileExtension = document.Element("FileExtension")?.Value,
                        DocumentBase64 = document.Element("DocumentBase64")?.Value
                    }).ToList(),
                    Recipients = new Recipients
                    {
                        Signers = docuSignXml.Descendants("Signer").Select((signer, i) => new Signer
                        {
                            RecipientId = (i + 1).ToString(),
                            Email = signer.Element("Email")?.Value,
                            Name = signer.Element("Name")?.Value,
                            ClientUserId = signer.Element("ClientUserId")?.Value,
                            // Without an anchor DocuSign lets the signer place the signature.
                            Tabs = signer.Element("AnchorString") == null ? null : new Tabs
                            {
                                SignHereTabs = new System.Collections.Generic.List<SignHere> { new SignHere { AnchorString = signer.Element("AnchorString").Value } }
                            }
                        }).ToList()
                    },
                    Status = "sent"
                };

                EnvelopesApi envelopesApi = new EnvelopesApi(apiClient.Configuration);
                EnvelopeSummary summary = envelopesApi.CreateEnvelope(accountId, envelope);
                Session["Beltalia.WebToolz.DocuSign.EnvelopeId"] = summary.EnvelopeId;

                // The panel is there only when the control is ReadOnly (see DocuSign in FlexibleFormzDisplay.ControlBuilders.cs).
                Panel docuSignWrapper = LicScreen.FindDescendants<Panel>().FirstOrDefault(p => p.ID == "DocuSignWrapper" + control.ControlId.ToString("N"));
                if (docuSignWrapper == null) return;

                Signer firstSigner = envelope.Recipients.Signers.First();
                ViewUrl view = envelopesApi.CreateRecipientView(accountId, summary.EnvelopeId, new RecipientViewRequest
                {
                    ReturnUrl = docuSignXml.Descendants("ReturnUrl").FirstOrDefault()?.Value ?? Request.Url.AbsoluteUri,
                    AuthenticationMethod = "none",
                    Email = firstSigner.Email,
                    UserName = firstSigner.Name,
                    ClientUserId = firstSigner.ClientUserId
                });

                HtmlGenericControl signingFrame = new HtmlGenericControl("iframe");
                signingFrame.Attributes.Add("src", view.Url);
                signingFrame.Attributes.Add("style", "width:100%;min-height:600px;border:0;");
                docuSignWrapper.Controls.Add(signingFrame);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("DocuSign: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads a document of the envelope EnvelopeId (DocumentId, default "combined": all
        /// documents as one PDF) and hands it to FileDownload.ashx the way the byte array download
        /// does, under FileName (default: the envelope id with .pdf).
        /// </summary>
        private void DocuSignDocumentDownload(CoDefinition.ControlCollection control, string docuSignXmlString)
        {
            if (!_docusignLicenseValid) return;

            try
            {
                XDocument docuSignXml = XDocument.Parse(docuSignXmlString);
                if (!docuSignXml.Descendants("EnvelopeId").Any())
                {
                    _errorOutputs.Add("DocuSign XML: Definition is not correct. Important tags are missing.");
                    return;
                }

                ApiClient apiClient = DocuSignApiClient(docuSignXml);
                if (apiClient == null) return;

                string envelopeId = docuSignXml.Descendants("EnvelopeId").First().Value;
                string fileName = docuSignXml.Descendants("FileName").FirstOrDefault()?.Value ?? envelopeId + ".pdf";

                byte[] document;
                using (Stream stream = new EnvelopesApi(apiClient.Configuration).GetDocument(docuSignXml.Descendants("AccountId").First().Value, envelopeId,
                    docuSignXml.Descendants("DocumentId").FirstOrDefault()?.Value ?? "combined"))
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    document = memoryStream.ToArray();
                }

                using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
                using (SqlCommand download = new SqlCommand { Connection = connection, CommandType = CommandType.Text })
                {
                    connection.Open();
                    // The same table as the AutoDownloadFile action, created the same way when missing.
                    download.CommandText = @"
                        IF (NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'tblZen_WT_FileDownloadByteArray'))
                        BEGIN
                            CREATE TABLE [dbo].[tblZen_WT_FileDownloadByteArray](
                                [ID] [int] IDENTITY(1,1) NOT NULL,
                                [ContentType] varchar(max) NOT NULL,
                                [FileName] varchar(max) NOT NULL,
                                [ByteArray] varbinary(max) NOT NULL,
                                [ImisID] [varchar](10) NOT NULL,
                                [Downloaded] [datetime] NOT NULL,
                                CONSTRAINT [PK_tblZen_WT_FileDownloadByteArray] PRIMARY KEY CLUSTERED ([ID] ASC)
                            )
                        END";
                    download.ExecuteNonQuery();
                    download.CommandText = @"
                        INSERT INTO [dbo].[tblZen_WT_FileDownloadByteArray] ([ContentType], [FileName], [ByteArray], [ImisID], [Downloaded])
                        VALUES (@ContentType, @FileName, @ByteArray, @ID, GETDATE()); SELECT SCOPE_IDENTITY();";
                    download.Parameters.AddWithValue("@ContentType", MimeTypes.MimeTypeMap.GetMimeType(Path.GetExtension(fileName)));
                    download.Parameters.AddWithValue("@FileName", fileName);
                    download.Parameters.AddWithValue("@ByteArray", document);
                    download.Parameters.AddWithValue("@ID", Asi.Security.Utility.SecurityHelper.LoggedInImisId);
                    string fileDatabaseId = download.ExecuteScalar().ToString();
                    Response.Redirect(BaseUrl + "iParts/Drarator/Flexible Formz/FileDownload.ashx?FileId=" + fileDatabaseId + "&DownloadType=Byte", false);
                }
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("DocuSign Document Download: " + ex.Message);
            }
        }

        #endregion
    }
}
