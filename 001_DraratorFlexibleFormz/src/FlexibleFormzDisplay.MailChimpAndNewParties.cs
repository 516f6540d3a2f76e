/*
 * Runs XML-driven MailChimp steps and creates new organisation and person records, recording every
 * handled failure as a message in _errorOutputs instead of throwing. Most methods return at once
 * on an empty input, parse it with XDocument.Parse, and check for required elements before doing
 * any work. The three MailChimp methods read the endpoint, user name and encrypted API key from
 * System_Params over the admin connection and decrypt the key with CCrypto. Batch status polls the
 * REST API per batch and writes the results to the batch table. Campaign creation calls
 * MailChimp.Net and records each new campaign through a stored procedure. Content update sends
 * HTML for existing campaigns, while organisation and person creation leave the new PartyId in
 * Session.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Asi.iBO;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Asi.Web.UI.WebControls;
using RestSharp;
using Newtonsoft.Json;
using Drarator.FlexibleFormz.Integrations.MailChimp.JsonClasses;


namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        /// <summary>
        /// Splits the comma-separated ids and sends one GET per id; for example "a1,b2" requests
        /// endPoint + "/batches/a1" and then "/batches/b2". Ids are not trimmed, so "a1, b2"
        /// requests " b2". Only a 200 response updates the database; any other status skips that
        /// batch and adds no error.
        /// </summary>
        private void MailChimpBatchStatus(string batchIds)
        {
            if (string.IsNullOrEmpty(batchIds)) return;
            var endPoint = string.Empty; 
            var userName = string.Empty;
            var apiKey = string.Empty;
            using (var conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                try
                {
                    conn.Open();
                    // ExecuteScalar returns null when no row matches, so ToString throws, the
                    // catch records the message and the method ends before any request is sent.
                    endPoint = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Url'", conn).ExecuteScalar().ToString();
                    userName = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Username'", conn).ExecuteScalar().ToString();
                    apiKey = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Password'", conn).ExecuteScalar().ToString();
                }
                catch (Exception exception)
                {
                    _errorOutputs.Add("MailChimp Batch Status credentials: " + exception.Message);
                    return;
                }
            }
            // Builds the Basic authorization value once: base64 of "user:key", with the decrypted
            // key, taken as ISO-8859-1 bytes and reused for every batch.
            var encodedCredentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(userName + ":" + new CCrypto().Decrypt(apiKey)));
            var batchIdList = batchIds.Split(',');            
            for (var i = 0; i < batchIdList.Length; i++)
            {
                var endPointBatchProcess = endPoint + "/batches/" + batchIdList[i];
                var restClient = new RestClient(endPointBatchProcess);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("Authorization", "Basic " + encodedCredentials);
                // Execute is synchronous, so batches are polled one after another.
                var response = restClient.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responseData = JsonConvert.DeserializeObject<BatchProcessingResponse>(response.Content.ToString());
                    // A new connection is opened for each batch because the credentials connection
                    // was disposed when its using block ended.
                    using (var conn = new SqlConnection(iboAdmin.ConnectionString))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand
                        {
                            Connection = conn,
                            CommandText = @"UPDATE [dbo].[tblZen_MailChimp_Batch]
                                                       SET 
                                                           [Status] = @Status
                                                          ,[TotalOperations] = @TotalOperations
                                                          ,[FinishedOperations] = @FinishedOperations
                                                          ,[ErroredOperations] = @ErroredOperations
                                                          ,[SubmittedAt] = @SubmittedAt
                                                          ,[CompletedAt] = @CompletedAt
                                                          ,[ResponseUrl] = @ResponseUrl
                                                     WHERE Batchid = @BatchId"
                        })
                        {
                            // The row is matched on the id from the response body, not on the id
                            // that was requested.
                            cmd.Parameters.AddWithValue("@BatchId", responseData.id);
                            cmd.Parameters.AddWithValue("@Status", responseData.status);
                            cmd.Parameters.AddWithValue("@TotalOperations", responseData.total_operations);
                            cmd.Parameters.AddWithValue("@FinishedOperations", responseData.finished_operations);
                            cmd.Parameters.AddWithValue("@ErroredOperations", responseData.errored_operations);
                            cmd.Parameters.AddWithValue("@SubmittedAt", responseData.submitted_at);
                            // A missing completion time is written as 1900-01-01, and a missing
                            // result URL becomes an empty string.
                            cmd.Parameters.AddWithValue("@CompletedAt", responseData.completed_at ?? DateTime.Parse("1900-01-01")); //Completed at is nullable.
                            cmd.Parameters.AddWithValue("@ResponseUrl", responseData.response_body_url ?? string.Empty);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates one MailChimp campaign per Campaign element and stores each returned id,
        /// creation time and status through spZen_WT_MailChimp_CampaignCreation, keyed by the
        /// element's ID.
        /// </summary>
        private void MailChimpCreateCampaign(string mailChimpXmlString)
        {
            if (string.IsNullOrEmpty(mailChimpXmlString)) return;
            var mailChimpXml = new XDocument();

            try
            {
                mailChimpXml = XDocument.Parse(mailChimpXmlString);
            }
            catch (Exception exception)
            {
                _errorOutputs.Add("MailChimp Campaign Creation XML: " + exception.Message);
                return;
            }
            // The check covers the whole document, so one Type element anywhere lets it pass; a
            // Campaign element without its own Type is created as Regular.
            if (!mailChimpXml.Descendants("Type").Any())
            {
                _errorOutputs.Add("MailChimp  Campaign Creation XML not valid.");
            }
            else
            {
                var endPoint = string.Empty;
                var userName = string.Empty;
                var apiKey = string.Empty;
                using (var conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    try
                    {
                        conn.Open();
                        endPoint = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Url'", conn).ExecuteScalar().ToString();
                        userName = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Username'", conn).ExecuteScalar().ToString();
                        apiKey = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Password'", conn).ExecuteScalar().ToString();
                    }
                    catch (Exception exception)
                    {
                        _errorOutputs.Add("MailChimp Campaign Creation credentials: " + exception.Message);
                        return;
                    }                    
                    var manager = new MailChimp.Net.MailChimpManager(new CCrypto().Decrypt(apiKey));
                    foreach (var node in mailChimpXml.Descendants("Campaign"))
                    {
                        // Matching is exact and case-sensitive; any value other than the three
                        // lowercase names, such as "Plaintext", leaves the type at Regular.
                        var type = MailChimp.Net.Core.CampaignType.Regular;
                        if (node.Descendants("Type").Any())
                        {
                            // Type is read with Element, which looks only at direct children, so
                            // it must sit directly under Campaign.
                            switch (node.Element("Type").Value.ToString())
                            {
                                case "plaintext":
                                    type = MailChimp.Net.Core.CampaignType.Plaintext;
                                    break;
                                case "rss":
                                    type = MailChimp.Net.Core.CampaignType.Rss;
                                    break;
                                case "variate":
                                    type = MailChimp.Net.Core.CampaignType.Variate;
                                    break;
                            }
                        }
                        var mailChimpCampaign = new MailChimp.Net.Models.Campaign
                        {
                            Type = type
                        };
                        // Each optional field takes the first matching element at any depth under
                        // the Campaign; absent elements leave the model's values untouched.
                        if (node.Descendants("ListId").Any()) mailChimpCampaign.Recipients.ListId = node.Descendants("ListId").First().Value;
                        if (node.Descendants("SegmentText").Any()) mailChimpCampaign.Recipients.SegmentText = node.Descendants("SegmentText").First().Value;
                        // The element name SegementId is matched as written. Int32.Parse throws on
                        // non-numeric text, and nothing here catches it, so the remaining
                        // campaigns are not created while earlier ones stay created and recorded.
                        if (node.Descendants("SegementId").Any()) mailChimpCampaign.Recipients.SegmentOptions.SavedSegmentId = Int32.Parse(node.Descendants("SegementId").First().Value);
                        if (node.Descendants("SubjectLine").Any()) mailChimpCampaign.Settings.SubjectLine = node.Descendants("SubjectLine").First().Value;
                        if (node.Descendants("ReplyTo").Any()) mailChimpCampaign.Settings.ReplyTo = node.Descendants("ReplyTo").First().Value;
                        if (node.Descendants("FromName").Any()) mailChimpCampaign.Settings.FromName = node.Descendants("FromName").First().Value;
                        if (node.Descendants("Title").Any()) mailChimpCampaign.Settings.Title = node.Descendants("Title").First().Value;
                        if (node.Descendants("ToName").Any()) mailChimpCampaign.Settings.ToName = node.Descendants("ToName").First().Value;
                        // Task.Run plus Result blocks the request thread until the API call
                        // returns; a failed call surfaces as an AggregateException.
                        var campaignResponse = Task.Run(async () => await manager.Campaigns.AddAsync(mailChimpCampaign)).Result;
                        // Runs on the connection opened for the credentials, which stays open for
                        // the whole loop.
                        using (var cmd = new SqlCommand
                        {
                            CommandText = "spZen_WT_MailChimp_CampaignCreation",
                            CommandType = CommandType.StoredProcedure,
                            Connection = conn
                        })
                        {
                            // An empty string is sent when the Campaign element has no ID.
                            cmd.Parameters.AddWithValue("@ID", node.Descendants("ID").Any() ? node.Element("ID").Value.ToString() : string.Empty);
                            cmd.Parameters.AddWithValue("@CampaignId", campaignResponse.Id);                           
                            cmd.Parameters.AddWithValue("@CreationDate", campaignResponse.CreateTime);                                                      
                            cmd.Parameters.AddWithValue("@Status", campaignResponse.Status);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the HTML of existing campaigns, one call per Content element, each needing
        /// direct Html and CampaignId children.
        /// </summary>
        private void MailChimpUpdateContentInCampaign(string mailChimpXmlString)
        {
            if (string.IsNullOrEmpty(mailChimpXmlString)) return;
            var mailChimpXml = new XDocument();
            try
            {
                mailChimpXml = XDocument.Parse(mailChimpXmlString);
            }
            catch (Exception exception)
            {
                _errorOutputs.Add("MailChimp Campaign Creation XML: " + exception.Message);
                return;
            }
            // The check only needs one Html element anywhere in the document, not one per Content
            // element.
            if (!mailChimpXml.Descendants("Html").Any())
            {
                _errorOutputs.Add("MailChimp Campaign Update Content XML not valid.");
            }
            else
            {
                var endPoint = string.Empty;
                var userName = string.Empty;
                var apiKey = string.Empty;
                using (var conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    try
                    {
                        conn.Open();
                        endPoint = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Url'", conn).ExecuteScalar().ToString();
                        userName = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Username'", conn).ExecuteScalar().ToString();
                        apiKey = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Password'", conn).ExecuteScalar().ToString();
                    }
                    catch (Exception exception)
                    {
                        _errorOutputs.Add("MailChimp Campaign Update Content credentials: " + exception.Message);
                        return;
                    }
                   
                    var manager = new MailChimp.Net.MailChimpManager(new CCrypto().Decrypt(apiKey));
                    foreach (var node in mailChimpXml.Descendants("Content"))
                    {
                        var contentRequest = new MailChimp.Net.Core.ContentRequest
                        {
                            Html = node.Element("Html").Value.ToString()
                        };
                        // Result blocks until the call returns; the response is not stored or
                        // checked.
                        var contentResponse = manager.Content.AddOrUpdateAsync(node.Element("CampaignId").Value.ToString(), contentRequest).Result;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the XML and checks that AddressId, MemberType and WebToolzOrgId are present,
        /// recording an error if any is missing; a passing document has no further effect.
        /// </summary>
        private void AddAddress(string addressXmlString)
        {
            if (string.IsNullOrEmpty(addressXmlString)) return;
            var addressXml = new XDocument();
            try
            {
                addressXml = XDocument.Parse(addressXmlString);
            }
            catch (Exception exception)
            {
                _errorOutputs.Add("Add new address XML: " + exception.Message);
                return;
            }

            if (!addressXml.Descendants("AddressId").Any() || !addressXml.Descendants("MemberType").Any() || !addressXml.Descendants("WebToolzOrgId").Any())
            {
                _errorOutputs.Add("Add new address XML not valid.");
                return;
            }
            return;
        }

        /// <summary>
        /// There is no empty-input check here: a null or empty string makes XDocument.Parse throw,
        /// and the catch records the message.
        /// </summary>
        public void AddNewOrganisation(string orgXml)
        {
            
            var orgDocument = new XDocument();
            try
            {
                orgDocument = XDocument.Parse(orgXml);
            }
            catch (Exception exception)
            {
                _errorOutputs.Add("Add new org XML: " + exception.Message);
                return;
            }

            if (!orgDocument.Descendants("OrganizationName").Any() || !orgDocument.Descendants("MemberType").Any() || !orgDocument.Descendants("WebToolzOrgId").Any())
            {
                _errorOutputs.Add("Add new org XML not valid.");
                return;
            }
            try
            {

                var service = new Asi.Soa.ClientServices.EntityManager("manager");
                // Only the name and a CustomerTypeCode taken from MemberType are set, each from
                // the first matching element.
                var org = new OrganizationData
                {
                    OrganizationName = orgDocument.Descendants("OrganizationName").FirstOrDefault().Value,
                    AdditionalAttributes =
                        new GenericPropertyDataCollection
                        {
                            new GenericPropertyData("CustomerTypeCode", orgDocument.Descendants("MemberType").FirstOrDefault().Value)
                        }
                };
                var result = service.Add(org);
                if (!result.IsValid)
                {
                    _errorOutputs.Add("Add new org SOA: " +
                                     result.ValidationResults.Summary);
                    return;
                }
                // The entity returned by Add is the stored record, so the following Update targets
                // it and org.PartyId is populated.
                org = result.Entity;
                // The WebToolzOrgId alternate id is attached after creation and saved with a
                // second call.
                org.AlternateIds.Add(new AlternateIdData("WebToolzOrgId", (orgDocument.Descendants("WebToolzOrgId").FirstOrDefault())?.Value ?? string.Empty));
                result = service.Update(org);
                // PartyId reaches Session only when both the add and the update succeed; if only
                // the update fails, the organisation exists without the alternate id.
                if (!result.IsValid) _errorOutputs.Add("Add new org SOA: " + result.ValidationResults.Summary);
                else Session["Beltalia.WebToolz.OrganizationPartyId"] = org.PartyId;

            }
            catch (Exception ex)
            {
                // The raw exception message is recorded with no prefix.
                _errorOutputs.Add(ex.Message);
            }
        }
   
        /// <summary>
        /// Returns the new PartyId when the document holds exactly one Person element. With
        /// several, each is created in turn and an empty string is returned without touching
        /// Session; with none, nothing is created. Every failure also returns an empty string.
        /// </summary>
        public string AddNewPerson(string personXml, CoDefinition.ControlCollection control)
        {
            var xmlPerson = new XDocument();
            try
            {
                xmlPerson = XDocument.Parse(personXml);
            }
            catch (Exception exception)
            {
                _errorOutputs.Add("Add new person XML: " + exception.Message);
                return string.Empty;
            }

            if (!xmlPerson.Descendants("FirstName").Any() || !xmlPerson.Descendants("LastName").Any() || !xmlPerson.Descendants("WebToolzPersonId").Any())
            {
                _errorOutputs.Add("Add new person XML not valid.");
                return string.Empty;
            }
            try
            {
                // create the person in the database and return PartyId
                foreach (var node in xmlPerson.Descendants("Person"))
                {
                   // CreateContactRecord receives the Person node and the control's Required and
                   // ReadOnly settings, and its result is treated as the PartyId.
                   var result = CreateContactRecord(control.Required, control.ReadOnly, node);
                   // The count covers every Person element in the document, so a single person
                   // returns on the first pass.
                   if (xmlPerson.Descendants("Person").Count() == 1)
                  {
                  Session["Beltalia.WebToolz.PartyId"] = result;
                  return result;
                  }
                }
            }
            catch (Exception ex)
            {
                // If creation throws partway through several persons, the ones already created
                // remain.
                _errorOutputs.Add(ex.Message);
            }
            return string.Empty;
        }
    }
}
