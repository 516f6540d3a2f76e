/*
 * Builds an XML template string from a communication definition, and exchanges enrollments, awards
 * and grades with a D2L web service over REST. Each D2L entry point takes a settings XML string.
 * It does nothing when the _d2lLicenseValid flag is false or the string is empty. Otherwise it
 * parses the string, requires Username, Password and Url elements, and reports setup problems by
 * appending to the shared _errorOutputs list. Requests carry HTTP Basic credentials made from the
 * username and the CCrypto-decrypted password. Successful enrollments add an alternate id to the
 * party and call a log stored procedure. Award and grade responses are written to
 * tblZen_D2L_Awards and tblZen_D2L_Grades, checking for an existing row before each write.
 */
using Asi.Soa.Communications.DataContracts;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using Asi.Soa.ClientServices;
using System.Xml;
using System.Xml.Serialization;
using Asi.Soa.Core.DataContracts;
using Telerik.Web.UI;
using Asi.Web.UI.WebControls;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO.Compression;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using DnsClient;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Drarator.Library;
using System.Web.Hosting;
using System.Net;
using System.Net.Http.Headers;
using System.Web.UI;
using log4net;
using Asi.Soa.Membership.DataContracts;
using MetadataExtractor;
using QRCoder;
using Newtonsoft.Json;
using System.Web.UI.WebControls;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        #region Communications Templates

        /// <summary>
        /// Reads the communication whose document version key is held in the control's
        /// AllowedFileExtensions property. When its first output step sends email, it returns the
        /// sender, recipients, subject and template text as XML under a CommunicationsTemplate
        /// root. Any other output method gives an empty string. Any exception is recorded in
        /// _errorOutputs and also ends in an empty string.
        /// </summary>
        public string GetCommunicationsTemplateDefinition(CoDefinition.ControlCollection control)
        {
            try
            {
                // A new EntityManager and CommunicationManager are created on every call; nothing
                // is kept between calls.
                CommunicationManager communicationManager = new CommunicationManager(new EntityManager("Manager"));

                Guid id;
                
                // The boolean result is not checked, so text that is not a GUID leaves id at its
                // default value and the lookup below still runs with it.
                Guid.TryParse(control.AllowedFileExtensions, out id);
                
                CommunicationData communicationData = communicationManager.FindByDocumentVersionKey(id);

                // Only the first output step is read and any further steps are ignored. A
                // communication without steps throws here and ends in the catch block.
                CommunicationOutputStepData step = communicationData.OutputSteps[0];

                #region Deal with email type output method.

                // The pattern match both tests the output method type and binds it. Non-email
                // methods skip the whole block and fall through to the empty-string return.
                if (step.OutputMethod is CommunicationOutputMethodEmailData emailOutput)
                {
                    string from = emailOutput.From?.Address;
                    // Addresses are joined with bare commas, so two recipients A and B become
                    // "A,B" with no spaces. An empty list yields an empty string.
                    string bcc = string.Join(",", emailOutput.BlindCopyTo.Select(address => address.Address));
                    string to = string.Join(",", emailOutput.To.Select(address => address.Address));
                    // A missing subject is written as an empty Subject element rather than being
                    // left out.
                    string subject = emailOutput.Subject ?? string.Empty;

                    string templateText = string.Empty;

                    // Only plain text message templates supply content; any other template type
                    // leaves TemplateText empty.
                    if (step.MessageTemplate is CommunicationMessageTemplateTextData textData)
                    {
                        templateText = textData.TemplateText;
                    }

                    XmlDocument doc = new XmlDocument();

                    // Create and insert XML declaration
                    XmlDeclaration xmldecl;
                    xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-16", null);
                    // No element exists yet, so DocumentElement is null. InsertBefore with a null
                    // reference node then adds the declaration as the only child, ahead of the
                    // root appended next.
                    XmlElement root = doc.DocumentElement;
                    doc.InsertBefore(xmldecl, root);

                    // Create and insert a Root elements
                    XmlElement communicationTemplate = doc.CreateElement(string.Empty,
                        "CommunicationsTemplate", string.Empty);

                    // Appending makes this element the document root. Every field element below
                    // becomes its child, in the fixed order Sender, To, Bcc, Subject,
                    // TemplateText.
                    doc.AppendChild(communicationTemplate);

                    // Sender
                    XmlElement senderNode = doc.CreateElement(string.Empty,
                        "Sender", string.Empty);

                    // Values go in as text nodes, so markup characters in addresses or template
                    // HTML are escaped on output instead of forming child elements.
                    XmlText sender = doc.CreateTextNode(from);
                    senderNode.AppendChild(sender);
                    communicationTemplate.AppendChild(senderNode);

                    // To
                    XmlElement toNode = doc.CreateElement(string.Empty,
                        "To", string.Empty);

                    XmlText toText = doc.CreateTextNode(to);
                    toNode.AppendChild(toText);
                    communicationTemplate.AppendChild(toNode);

                    // Bcc
                    XmlElement bccNode = doc.CreateElement(string.Empty,
                        "Bcc", string.Empty);

                    XmlText xmlBcc = doc.CreateTextNode(bcc);
                    bccNode.AppendChild(xmlBcc);
                    communicationTemplate.AppendChild(bccNode);

                    // Subject
                    XmlElement subjectNode = doc.CreateElement(string.Empty,
                        "Subject", string.Empty);

                    XmlText xmlsubject = doc.CreateTextNode(subject);
                    subjectNode.AppendChild(xmlsubject);
                    communicationTemplate.AppendChild(subjectNode);

                    // TemplateText
                    XmlElement templateTextNode = doc.CreateElement(string.Empty,
                        "TemplateText", string.Empty);

                    XmlText xmltemplateText = doc.CreateTextNode(templateText);
                    templateTextNode.AppendChild(xmltemplateText);
                    communicationTemplate.AppendChild(templateTextNode);

                    // Write the document to a string.

                    StringWriter sw = new StringWriter();
                    // The writer targets a StringWriter, whose encoding is UTF-16, which agrees
                    // with the declaration created above.
                    XmlWriter xw = XmlWriter.Create(sw);
                    doc.WriteTo(xw);
                    // Flush pushes the writer's buffered output into the StringWriter; reading the
                    // builder before this could return incomplete XML.
                    xw.Flush();

                    return sw.GetStringBuilder().ToString();
                }

                #endregion
            }
            catch (Exception ex)
            {
                // The message, inner exception and stack trace are collected for display instead
                // of being rethrown, so callers see only the empty string returned below.
                _errorOutputs.Add($"Communications Template: {ex.Message} (Inner Exception: {ex.InnerException}, Stack Trace: {ex.StackTrace})");
            }

            return string.Empty;
        }

        #endregion

        #region D2L Stuff

        #region Store Grades and Awards
        /// <summary>
        /// Deserialises a JSON grades response and writes one row per grade to tblZen_D2L_Grades,
        /// keyed on the given user, the given course and the grade object identifier. All
        /// statements share one open connection and run without a transaction, so a failure part
        /// way leaves earlier rows written. Exceptions are not caught here and reach the caller.
        /// </summary>
        private void D2LStoreGrade(string response, string courseId, string userId)
        {
            using (SqlConnection objConnection = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
            {
                objConnection.Open();

                // Course and user come from the parameters, not from the JSON, so every grade in
                // one response is filed under the same pair.
                D2LGetGradesResponse grades = JsonConvert.DeserializeObject<D2LGetGradesResponse>(response);

                foreach (var grade in grades.Grades)
                {
                    // A fresh command for each grade keeps one grade's parameters from carrying
                    // over to the next.
                    using (SqlCommand existsCommand = new SqlCommand { Connection = objConnection })
                    {
                        //Check if the grade already exists
                        existsCommand.CommandText = "SELECT 1 FROM [tblZen_D2L_Grades] WHERE UserId = @UserId AND CourseId = @CourseId And GradeObjectIdentifier = @GradeObjectIdentifier";
                        existsCommand.Parameters.AddWithValue("@UserId", userId);
                        existsCommand.Parameters.AddWithValue("@CourseId", courseId);
                        existsCommand.Parameters.AddWithValue("@GradeObjectIdentifier",grade.GradeObjectIdentifier ?? string.Empty);

                        // ExecuteScalar returns null when no row matches, which becomes an empty
                        // string and selects the insert branch. A match returns 1, giving "1" and
                        // the update branch.
                        string existingRow = existsCommand.ExecuteScalar()?.ToString() ?? string.Empty;

                        if (string.IsNullOrEmpty(existingRow)) //First time
                        {
                            using (SqlCommand insertCommand = new SqlCommand { Connection = objConnection })
                            {
                                string insertSql =
                                    @"INSERT INTO [dbo].[tblZen_D2L_Grades]
                                                            (   [UserID]
                                                               ,[CourseId]
                                                               ,[PointsNumerator]
                                                               ,[PointsDenominator]
                                                               ,[DisplayedGrade]
                                                               ,[Comments]
                                                               ,[PrivateComments]
                                                               ,[GradeObjectIdentifier]
                                                               ,[GradeObjectName]
                                                               ,[GradeObjectTypeName]
                                                               ,[LastModified])
                                                        VALUES
                                                            (   @UserId,
                                                                @CourseId,
                                                                @PointsNumerator,
                                                                @PointsDenominator,
                                                                @DisplayedGrade,
                                                                @Comments,
                                                                @PrivateComments,
                                                                @GradeObjectIdentifier,
                                                                @GradeObjectName,
                                                                @GradeObjectTypeName,
                                                                @LastModified)";

                                insertCommand.CommandText = insertSql;
                                insertCommand.Parameters.AddWithValue("@CourseId", courseId);
                                insertCommand.Parameters.AddWithValue("@UserId", userId);
                                // Missing points are stored as 0, so a grade without points reads
                                // the same as a zero score in the table.
                                insertCommand.Parameters.AddWithValue("@PointsNumerator", grade.PointsNumerator.GetValueOrDefault());
                                insertCommand.Parameters.AddWithValue("@PointsDenominator", grade.PointsDenominator.GetValueOrDefault());
                                insertCommand.Parameters.AddWithValue("@DisplayedGrade", grade.DisplayedGrade ?? string.Empty);
                                // Comments and PrivateComments are always written as empty
                                // strings, here and in the update below, so an update clears any
                                // earlier values in those columns.
                                insertCommand.Parameters.AddWithValue("@Comments", String.Empty);
                                insertCommand.Parameters.AddWithValue("@PrivateComments", String.Empty);
                                // The existence check above and this insert both bind an empty
                                // string in place of null. A grade without an identifier is stored
                                // under "" and is matched again by the check.
                                insertCommand.Parameters.AddWithValue("@GradeObjectIdentifier", grade.GradeObjectIdentifier ?? string.Empty);
                                insertCommand.Parameters.AddWithValue("@GradeObjectName", grade.GradeObjectName ?? string.Empty);
                                insertCommand.Parameters.AddWithValue("@GradeObjectTypeName", grade.GradeObjectTypeName ?? string.Empty);
                                // A LastModified in year 1 is the unset DateTime value, which is
                                // below the range of SQL Server's datetime type, so it is stored
                                // as NULL. The cast to object lets both branches of the
                                // conditional share one type.
                                insertCommand.Parameters.AddWithValue("@LastModified", (grade.LastModified.Year == 1) ? (object)DBNull.Value: grade.LastModified);
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            //Update Exist
                            using (SqlCommand updateCommand = new SqlCommand { Connection = objConnection })
                            {
                                // The update rewrites points, displayed grade, comments and the
                                // modified date. It leaves GradeObjectName and GradeObjectTypeName
                                // as they were first inserted.
                                updateCommand.CommandText = @"UPDATE [dbo].[tblZen_D2L_Grades]
                                                               SET 
                                                                  [PointsNumerator] = @PointsNumerator
                                                                  ,[PointsDenominator] = @PointsDenominator
                                                                  ,[DisplayedGrade] = @DisplayedGrade
                                                                  ,[Comments] = @Comments
                                                                  ,[PrivateComments] = @PrivateComments
                                                                  ,LastModified = @LastModified
                                                             WHERE 
                                                                   UserId = @UserId AND
                                                                   CourseId = @CourseId AND
                                                                   GradeObjectIdentifier = @GradeObjectIdentifier";
                                updateCommand.Parameters.AddWithValue("@CourseId", courseId);
                                updateCommand.Parameters.AddWithValue("@UserId", userId);
                                updateCommand.Parameters.AddWithValue("@PointsNumerator", grade.PointsNumerator.GetValueOrDefault());
                                updateCommand.Parameters.AddWithValue("@PointsDenominator", grade.PointsDenominator.GetValueOrDefault());
                                updateCommand.Parameters.AddWithValue("@DisplayedGrade", grade.DisplayedGrade ?? string.Empty);
                                updateCommand.Parameters.AddWithValue("@Comments", String.Empty);
                                updateCommand.Parameters.AddWithValue("@PrivateComments", String.Empty);
                                updateCommand.Parameters.AddWithValue("@GradeObjectIdentifier", grade.GradeObjectIdentifier ?? string.Empty);
                                updateCommand.Parameters.AddWithValue("@LastModified", (grade.LastModified.Year == 1) ? (object)DBNull.Value : grade.LastModified);
                                updateCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses an awards response and inserts each award not yet in tblZen_D2L_Awards, using one
        /// connection for the whole list. A row is matched on AwardId, CourseId and IssuedId. A
        /// matching row is left as it is, so fields such as IsRevoked and ExpiredOn keep the values
        /// written on first insert.
        /// </summary>
        private void D2LStoreAwards(string response)
        {
            using (SqlConnection objConnection = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
            {
                objConnection.Open();

                // The nested D2LAwardsResponse type turns the response text into award objects;
                // this method only walks the result.
                var awards = FlexibleFormzDisplay.D2LAwardsResponse.D2LAwardsResponses(response);

                foreach (var award in awards)
                {
                    // A fresh command per award keeps parameters from one award out of the next
                    // query.
                    using (SqlCommand existsCommand = new SqlCommand { Connection = objConnection })
                    {
                        //Check if the award already exists
                        existsCommand.CommandText =
                            "SELECT 1 FROM [tblZen_D2L_Awards] WHERE AwardId = @AwardId AND CourseId = @CourseId And IssuedId = @IssuedId";
                        existsCommand.Parameters.AddWithValue("@AwardId", award.AwardId);
                        // The award's OrgUnitId fills the CourseId column, both in this check and
                        // in the insert.
                        existsCommand.Parameters.AddWithValue("@CourseId", award.OrgUnitId);
                        existsCommand.Parameters.AddWithValue("@IssuedId", award.IssuedId);

                        string existingRow = existsCommand.ExecuteScalar()?.ToString() ?? string.Empty;

                        if (string.IsNullOrEmpty(existingRow)) //First time
                        {
                            using (SqlCommand insertCommand = new SqlCommand { Connection = objConnection })
                            {
                                string insertSql =
                                    @"INSERT INTO [dbo].[tblZen_D2L_Awards]
                                                                       ([AwardId]
                                                                       ,[CourseId]
                                                                       ,[UserId]
                                                                       ,[Name]
                                                                       ,[Type]
                                                                       ,[IssuedByUserId]
                                                                       ,[IssuedOn]
                                                                       ,[IsRevoked]
                                                                       ,[IssuedId]
                                                                       ,[ExpiredOn])
                                                                 VALUES
                                                                       (@AwardId
                                                                       ,@CourseId
                                                                       ,@UserId
                                                                       ,@Name
                                                                       ,@Type
                                                                       ,@IssuedByUserId
                                                                       ,@IssuedOn
                                                                       ,@IsRevoked
                                                                       ,@IssuedId
                                                                       ,@ExpiredOn)";
                                insertCommand.CommandText = insertSql;
                                insertCommand.Parameters.AddWithValue("@AwardId", award.AwardId);
                                insertCommand.Parameters.AddWithValue("@CourseId", award.OrgUnitId);
                                insertCommand.Parameters.AddWithValue("@UserId", award.UserId);
                                // The name falls back from Name to AwardName to an empty string,
                                // taking the first that is not null.
                                insertCommand.Parameters.AddWithValue("@Name", award.Name ?? award.AwardName ?? string.Empty);
                                insertCommand.Parameters.AddWithValue("@Type", award.Type);
                                insertCommand.Parameters.AddWithValue("@IssuedByUserId", award.IssuedBy);
                                insertCommand.Parameters.AddWithValue("@IssuedOn", award.IssueDate);
                                insertCommand.Parameters.AddWithValue("@IsRevoked", award.IsRevoked);
                                insertCommand.Parameters.AddWithValue("@IssuedId", award.IssuedId);
                                // A missing expiry date becomes NULL; the cast to object lets the
                                // nullable value and DBNull share one expression.
                                insertCommand.Parameters.AddWithValue("@ExpiredOn", award.ExpiryDate ?? (object)DBNull.Value);
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Enrolments
        /// <summary>
        /// Validates the settings XML, then either runs D2lEnrolments within the current request or
        /// hands it to the ASP.NET hosted background queue. When queued, the work may run after the
        /// request has ended and the cancellation token is not used. Failures then reach only
        /// WebToolzErrorLog, not _errorOutputs.
        /// </summary>
        private void D2LEnrollRegistrant(string d2lXmlString, bool backgroundTask, string storedProcedure)
        {
            // Nothing happens, not even an error message, when the licence flag is false or no XML
            // was given.
            if (!_d2lLicenseValid) return;
            if (string.IsNullOrEmpty(d2lXmlString)) return;

            XDocument d2lXml = new XDocument();

            try
            {
                d2lXml = XDocument.Parse(d2lXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Format("D2L Enrollment XML: {0}<br>{1}", e.Message, e.InnerException));
                return;
            }

            // Descendants searches the whole tree, so the three settings may sit at any depth.
            // Only their presence is checked here, not their content.
            if (!d2lXml.Descendants("Username").Any() || !d2lXml.Descendants("Password").Any() ||
                !d2lXml.Descendants("Url").Any())
            {
                // The message is recorded but the method returns normally and no enrollment is
                // attempted.
                _errorOutputs.Add("D2L Enrollment XML: Definition is not correct. Important tags are missing.");
            }
            else if (backgroundTask)
                HostingEnvironment.QueueBackgroundWorkItem(cancellationToken => D2lEnrolments(d2lXml, storedProcedure));
            else D2lEnrolments(d2lXml, storedProcedure);
        }

        /// <summary>
        /// Sends each Enrollment element in the settings XML to the service's
        /// CreateEnrollmentWithRole endpoint. On a 200 response it stores the returned D2L user id
        /// on the party and moves the enrollment to the log. Each enrollment is attempted on its
        /// own: an exception is passed to WebToolzErrorLog with the stored procedure name and the
        /// enrollment's XML, and the loop goes on to the next one.
        /// </summary>
        private void D2lEnrolments(XDocument d2lXml, string storedProcedure)
        {
            using (SqlConnection objConnection = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
            {
                objConnection.Open();

                // Basic credentials are the username and decrypted password joined by a colon,
                // encoded as ISO-8859-1 bytes and then as Base64. For example, user u and password
                // p give "u:p", bytes 75 3A 70, and the header "Basic dTpw". This is built once
                // before the loop, so a failure here is not caught by the per-enrollment handler.
                string basicCredentials =
                    Convert.ToBase64String(
                        Encoding.GetEncoding("ISO-8859-1")
                            .GetBytes(d2lXml.Descendants("Username").FirstOrDefault().Value + ":" +
                                      new Asi.iBO.CCrypto().Decrypt(d2lXml.Descendants("Password").FirstOrDefault()
                                          .Value)));


                foreach (var enrollment in d2lXml.Descendants("Enrollment"))
                {
                    try
                    {
                        // Element(...).Value throws when a child element is missing. ID,
                        // FirstName, MiddleName, LastName, Email and CourseId are therefore all
                        // required, and a missing one sends that enrollment to the catch block.
                        var d2lEnrollRegistrantRequest = new D2LEnrollRegistrantRequest
                        {
                            UserName = enrollment.Element("ID").Value,
                            FirstName = enrollment.Element("FirstName").Value,
                            MiddleName = enrollment.Element("MiddleName").Value,
                            LastName = enrollment.Element("LastName").Value,
                            ExternalEmail = enrollment.Element("Email").Value,
                            CourseId = enrollment.Element("CourseId").Value
                        };

                        // RoleId is the only optional child; when it is absent the fixed role
                        // "110" is sent.
                        if (enrollment.Element("RoleId") == null)
                            d2lEnrollRegistrantRequest.RoleId =
                                "110";
                        else d2lEnrollRegistrantRequest.RoleId = enrollment.Element("RoleId").Value;

                        // The request object is serialised with Newtonsoft's default settings, so
                        // property names go out exactly as declared on D2LEnrollRegistrantRequest.
                        string json = JsonConvert.SerializeObject(d2lEnrollRegistrantRequest);

                        // A new client is built for each enrollment from the first Url element,
                        // with the endpoint path appended directly to its text.
                        var client =
                            new RestSharp.RestClient(d2lXml.Descendants("Url").First().Value +
                                                     "/CreateEnrollmentWithRole");

                        var request = new RestSharp.RestRequest(RestSharp.Method.POST);
                        request.AddHeader("cache-control", "no-cache");
                        request.AddHeader("content-type", "application/json");
                        request.AddHeader("authorization", "Basic " + basicCredentials);
                        // The JSON is attached as the raw request body under the application/json
                        // type, not as a form or query parameter.
                        request.AddParameter("application/json", json, RestSharp.ParameterType.RequestBody);

                        RestSharp.IRestResponse response = client.Execute(request);

                        // Only status 200 counts as success. Any other status skips the alternate
                        // id and log steps and records nothing, and the enrollment is not moved to
                        // the log.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // The response body is read as JSON with a UserId, which is stored
                            // through ToString as the alternate id value.
                            var registrantResponse =
                                JsonConvert.DeserializeObject<D2LEnrollRegistrantResponse>(response.Content
                                    .ToString());

                            // The alternate id is saved before the log call. If saving throws, the
                            // enrollment is not moved to the log and the failure goes to the catch
                            // handler.
                            AddAlternateId(enrollment.Element("ID").Value, "D2LUserId",
                                registrantResponse.UserId.ToString());

                            //Move Enrollment to Log Table so it's not queued up next time.
                            using (SqlCommand logCommand = new SqlCommand
                            {
                                CommandText = "spZen_D2L_UpdateEnrolmentsLog",
                                CommandType = CommandType.StoredProcedure,
                                Connection = objConnection
                            })
                            {
                                // The stored procedure receives the same ID and CourseId values
                                // that were sent to the service.
                                logCommand.Parameters.AddWithValue("@ID", enrollment.Element("ID").Value);
                                logCommand.Parameters.AddWithValue("@CourseID", enrollment.Element("CourseId").Value);
                                logCommand.ExecuteNonQuery();
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        WebToolzErrorLog(storedProcedure, enrollment.ToString(), ex.Message,
                            ex.InnerException?.ToString(), "");
                    }
                }
            }
        }
        
        /// <summary>
        /// Looks up the party whose PartyId equals id, adds an alternate id of the given type if
        /// the party has none of that type, and saves the party. An existing alternate id of that
        /// type is kept, so a different new value is dropped. The update is sent in both cases.
        /// </summary>
        private void AddAlternateId(string id, string alternateIdName, string alternateId)
        {
            EntityManager entityManager = new EntityManager("Manager");
            // Only the first result is used, cast to PartyData; the lookup expects at least one
            // party to match.
            PartyData person = entityManager.Find(new QueryData("Party")
            {
                Criteria = new CriteriaDataCollection
                {
                    CriteriaData.Equal("PartyId", id)
                }
            }).Result[0] as Asi.Soa.Membership.DataContracts.PartyData;

            if (!person.AlternateIds.Any(aid => aid.IdType.Equals(alternateIdName)))
                person.AlternateIds.Add(new AlternateIdData(alternateIdName, alternateId));

            ValidateResultsData<PartyData> validateResults = entityManager.Update(person);

            // Validation failures are only logged through log4net with the party id and summary.
            // The method does not throw, so D2lEnrolments still moves the enrollment to the log.
            if (!validateResults.IsValid)
            {
                ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                logger.Error(id + ": " + validateResults.ValidationResults.Summary);
            }
        }
        #endregion

        #region Get Awards and Grades
        /// <summary>
        /// Fetches the full list of issued awards with one GET to GetAwardsIssuedList and passes a
        /// 200 response body to D2LStoreAwards; other statuses are ignored. Settings checks and
        /// credentials work the same way as in D2LEnrollRegistrant and D2lEnrolments.
        /// </summary>
        private void D2LGetAwards(string d2lXmlString)
        {
            if (!_d2lLicenseValid) return;
            if (string.IsNullOrEmpty(d2lXmlString)) return;

            XDocument d2lXml = new XDocument();

            try
            {
                d2lXml = XDocument.Parse(d2lXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Format("D2L Enrollment XML: {0}<br>{1}", e.Message, e.InnerException));
                return;
            }

            if (!d2lXml.Descendants("Username").Any() || !d2lXml.Descendants("Password").Any() ||
                !d2lXml.Descendants("Url").Any())
            {
                _errorOutputs.Add("D2L Enrollment XML: Definition is not correct. Important tags are missing.");
            }
            else
            {
                string basicCredentials =
                    Convert.ToBase64String(
                        Encoding.GetEncoding("ISO-8859-1")
                            .GetBytes(d2lXml.Descendants("Username").FirstOrDefault().Value + ":" +
                                      new Asi.iBO.CCrypto()
                                          .Decrypt(d2lXml.Descendants("Password").FirstOrDefault().Value)));

                var client = new RestSharp.RestClient(d2lXml.Descendants("Url").First().Value +
                                                      "/GetAwardsIssuedList");

                // The GET carries no body, so unlike the enrollment POST no content-type header is
                // set.
                var request = new RestSharp.RestRequest(RestSharp.Method.GET);
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("authorization", "Basic " + basicCredentials);

                RestSharp.IRestResponse response = client.Execute(request);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    D2LStoreAwards(response.Content.ToString());
            }
        }

        /// <summary>
        /// Fetches the awards for one user in one course and stores them through D2LStoreAwards. It
        /// uses the same settings checks and credential handling as D2LGetAwards.
        /// </summary>
        private void D2LGetAwardByCourseUserId(string d2lXmlString)
        {
            if (!_d2lLicenseValid) return;
            if (string.IsNullOrEmpty(d2lXmlString)) return;

            XDocument d2lXml = new XDocument();

            try
            {
                d2lXml = XDocument.Parse(d2lXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Format("D2L Enrollment XML: {0}<br>{1}", e.Message, e.InnerException));
                return;
            }

            if (!d2lXml.Descendants("Username").Any() || !d2lXml.Descendants("Password").Any() ||
                !d2lXml.Descendants("Url").Any())
            {
                _errorOutputs.Add("D2L Enrollment XML: Definition is not correct. Important tags are missing.");
            }
            else
            {
                string basicCredentials =
                    Convert.ToBase64String(
                        Encoding.GetEncoding("ISO-8859-1")
                            .GetBytes(d2lXml.Descendants("Username").FirstOrDefault().Value + ":" +
                                      new Asi.iBO.CCrypto()
                                          .Decrypt(d2lXml.Descendants("Password").FirstOrDefault().Value)));

                // UserId and CourseId are read from the first matching elements and appended as
                // they are. For UserId 42 and CourseId 7 the address ends in
                // "/GetAwardsIssuedListByUser?user_id=42&orgUnitId=7". A missing element yields
                // null, which concatenates as an empty value.
                var client = new RestSharp.RestClient(d2lXml.Descendants("Url").First().Value +
                                                      "/GetAwardsIssuedListByUser?user_id=" +
                                                      d2lXml.Descendants("UserId")?.FirstOrDefault()
                                                          ?.Value +
                                                      "&orgUnitId=" +
                                                      d2lXml.Descendants("CourseId")?.FirstOrDefault()
                                                          ?.Value);

                var request = new RestSharp.RestRequest(RestSharp.Method.GET);
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("authorization", "Basic " + basicCredentials);

                RestSharp.IRestResponse response = client.Execute(request);

                // As in D2LGetAwards, a status other than 200 is dropped without any message.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    D2LStoreAwards(response.Content.ToString());
                }
            }
        }

        /// <summary>
        /// Validates the settings XML, then calls D2LGetGrade once for each Grade element, passing
        /// that element's XML text. Username, Password and Url are only checked for presence here,
        /// and this method makes no request itself.
        /// </summary>
        private void D2LGetGrades(string d2lXmlString)
        {
            if(!_d2lLicenseValid) return;
            if (string.IsNullOrEmpty(d2lXmlString)) return;

            XDocument d2lXml = new XDocument();

            try
            {
                d2lXml = XDocument.Parse(d2lXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Format("D2L Enrollment XML: {0}<br>{1}", e.Message, e.InnerException));
                return;
            }

            if (!d2lXml.Descendants("Username").Any() || !d2lXml.Descendants("Password").Any() ||
                !d2lXml.Descendants("Url").Any())
            {
                _errorOutputs.Add("D2L Settings XML: Definition is not correct. Important tags are missing.");
            }
            else
            {
                // Descendants yields Grade elements in document order at any depth. With none, no
                // call is made and nothing is reported.
                foreach (var grade in d2lXml.Descendants("Grade"))
                {
                    D2LGetGrade(grade.ToString());
                }
            }
        }


        #endregion
        #endregion
    }
}
