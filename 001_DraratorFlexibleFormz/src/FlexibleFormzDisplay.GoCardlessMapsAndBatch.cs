/*
 * Handles four form features: starting and completing a GoCardless mandate redirect flow, emitting
 * a Google Maps script with markers, and finding or creating a pending iBO cash batch. The start
 * step parses configuration XML, writes a new session token onto the iMIS party as an alternate
 * ID, posts a redirect flow request, stores the returned flow id as a second alternate ID, saves
 * the party and redirects the browser. The completion step runs on a later request that carries
 * the iMisId parameter appended to the success URL. It drives the GoCardlessZ.Init helper through
 * its load and confirm calls and returns the results as XML. Every method reports problems by
 * appending to the shared _errorOutputs list instead of throwing, and GoogleMaps builds on the
 * GoogleMapsMarkerDefinition field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Asi.Soa.Core.DataContracts;
using Asi.Web.UI.WebControls;
using Drarator.FlexibleFormz.Integrations;
using GoCardlessZ = Drarator.FlexibleFormz.Integrations.GoCardlessZ;
using Drarator.Library;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        /// <summary>
        /// Returns an XML string shaped as a GoCardless root holding a Status element and contact,
        /// mandate, bank and address fields. If the iMisId parameter is missing or matches no
        /// contact, it returns the fixed error document before any GoCardless call is made.
        /// </summary>
        private string GoCardlessCompleteMandateRedirectFlow()
        {
            // Returned only by the two early exits; the normal path builds its own document even
            // when errors occur.
            var goCardlessXmlString = "<GoCardless><Status>Error</Status></GoCardless>";
            // Request.Params searches the query string, form, cookies and server variables, and
            // its lookup ignores case, so the iMISID added to the success URL in
            // GoCardlessInitiateMandateRedirectFlow is found here.
            var gocardless = new GoCardlessZ.Init
            {
                ImisId = Request.Params["iMisId"]
            };
            // Disposes the helper on every return path, including the early error returns.
            using (gocardless)
            {
                if (string.IsNullOrEmpty(gocardless.ImisId))
                {
                    _errorOutputs.Add("Please provide the url parameter iMisId");
                    return goCardlessXmlString;
                }
                if (gocardless.ContactByImisId == null)
                {
                    _errorOutputs.Add("Could not find contact by provided url parameter");
                    return goCardlessXmlString;
                }

                // These calls run in sequence with no checks between them. A failure part way
                // through does not stop the later calls; ErrorMessages is only inspected once they
                // have all run.
                gocardless.LoadSessionTokenFromContactById();

                var xmlStatus = "Success";
                gocardless.LoadRedirectFlowId();
                gocardless.ConfirmRedirectFlow();
                gocardless.UpdateCustomerInGoCardlessWithImisId();
                gocardless.LoadBankDetails();
                gocardless.LoadCustomerInfo();
                
                // Copies the helper's messages into the page's error list and marks the output
                // Error, but the document below is still built with whatever values the helper
                // holds.
                if (gocardless.ErrorMessages.Count > 0)
                {
                    _errorOutputs.AddRange(gocardless.ErrorMessages);
                    xmlStatus = "Error";
                }

                var xmlOut = new XmlDocument();

                // The new document is empty, so DocumentElement is null here and InsertBefore with
                // a null reference node appends the declaration as the first child, ahead of the
                // root added next.
                XmlDeclaration xmldecl = xmlOut.CreateXmlDeclaration("1.0", "UTF-16", null);
                XmlElement root = xmlOut.DocumentElement;
                xmlOut.InsertBefore(xmldecl, root);
                
                // The single root element; every field below is appended to it in a fixed order,
                // so consumers reading by position see this sequence.
                var goCardlessNode = xmlOut.CreateElement(string.Empty, "GoCardless", string.Empty);
                xmlOut.AppendChild(goCardlessNode);
                
                var statusNode = xmlOut.CreateElement(string.Empty, "Status", string.Empty);
                var statusText = xmlOut.CreateTextNode(xmlStatus);
                statusNode.AppendChild(statusText);
                goCardlessNode.AppendChild(statusNode);
                
                var customerIdNode = xmlOut.CreateElement(string.Empty, "ContactId", string.Empty);
                var customerIdText = xmlOut.CreateTextNode(gocardless.GoCardlessId);
                customerIdNode.AppendChild(customerIdText);
                goCardlessNode.AppendChild(customerIdNode);
                
                var customerCreatedNode = xmlOut.CreateElement(string.Empty, "ContactCreatedAt", string.Empty);
                // The pattern yields year-month-day, a literal T, then hours, minutes, seconds and
                // milliseconds, with no time zone marker, so the receiver cannot tell local time
                // from UTC.
                var customerCreatedText = xmlOut.CreateTextNode(gocardless.CustomerCreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
                customerCreatedNode.AppendChild(customerCreatedText);
                goCardlessNode.AppendChild(customerCreatedNode);
                
                var mandateIdNode = xmlOut.CreateElement(string.Empty, "MandateId", string.Empty);
                var mandateIdText = xmlOut.CreateTextNode(gocardless.MandateId);
                mandateIdNode.AppendChild(mandateIdText);
                goCardlessNode.AppendChild(mandateIdNode);
                
                var bankRefIdNode = xmlOut.CreateElement(string.Empty, "BankRefId", string.Empty);
                var bankRefIdText = xmlOut.CreateTextNode(gocardless.BankAccRefId);
                bankRefIdNode.AppendChild(bankRefIdText);
                goCardlessNode.AppendChild(bankRefIdNode);
                
                var accountNumberNode = xmlOut.CreateElement(string.Empty, "AccountNumber", string.Empty);
                var accountNumberText = xmlOut.CreateTextNode(gocardless.AccountNumber);
                accountNumberNode.AppendChild(accountNumberText);
                goCardlessNode.AppendChild(accountNumberNode);
                
                var bankNameNode = xmlOut.CreateElement(string.Empty, "BankName", string.Empty);
                var bankNameText = xmlOut.CreateTextNode(gocardless.BankName);
                bankNameNode.AppendChild(bankNameText);
                goCardlessNode.AppendChild(bankNameNode);

                var schemeNode = xmlOut.CreateElement(string.Empty, "Scheme", string.Empty);
                var schemeText = xmlOut.CreateTextNode(gocardless.Scheme);
                schemeNode.AppendChild(schemeText);
                goCardlessNode.AppendChild(schemeNode);

                var mandateDateNode = xmlOut.CreateElement(string.Empty, "MandateDate", string.Empty);
                var mandateDateText = xmlOut.CreateTextNode(gocardless.MandateDate.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
                mandateDateNode.AppendChild(mandateDateText);
                goCardlessNode.AppendChild(mandateDateNode);

                var emailNode = xmlOut.CreateElement(string.Empty, "Email", string.Empty);
                var emailText = xmlOut.CreateTextNode(gocardless.Email);
                emailNode.AppendChild(emailText);
                goCardlessNode.AppendChild(emailNode);

                var firstNameNode = xmlOut.CreateElement(string.Empty, "FirstName", string.Empty);
                var firstNameText = xmlOut.CreateTextNode(gocardless.FirstName);
                firstNameNode.AppendChild(firstNameText);
                goCardlessNode.AppendChild(firstNameNode);

                var lastNameNode = xmlOut.CreateElement(string.Empty, "LastName", string.Empty);
                var lastNameText = xmlOut.CreateTextNode(gocardless.LastName);
                lastNameNode.AppendChild(lastNameText);
                goCardlessNode.AppendChild(lastNameNode);                

                var addressLine1Node = xmlOut.CreateElement(string.Empty, "AddressLine1", string.Empty);
                var addressLine1Text = xmlOut.CreateTextNode(gocardless.AddressLine1);
                addressLine1Node.AppendChild(addressLine1Text);
                goCardlessNode.AppendChild(addressLine1Node);

                var addressLine2Node = xmlOut.CreateElement(string.Empty, "AddressLine2", string.Empty);
                var addressLine2Text = xmlOut.CreateTextNode(gocardless.AddressLine2);
                addressLine2Node.AppendChild(addressLine2Text);
                goCardlessNode.AppendChild(addressLine2Node);

                var addressLine3Node = xmlOut.CreateElement(string.Empty, "AddressLine3", string.Empty);
                var addressLine3Text = xmlOut.CreateTextNode(gocardless.AddressLine3);
                addressLine3Node.AppendChild(addressLine3Text);
                goCardlessNode.AppendChild(addressLine3Node);

                var cityNode = xmlOut.CreateElement(string.Empty, "City", string.Empty);
                var cityText = xmlOut.CreateTextNode(gocardless.City);
                cityNode.AppendChild(cityText);
                goCardlessNode.AppendChild(cityNode);

                // The element name is Region even though the local variables say state.
                var stateNode = xmlOut.CreateElement(string.Empty, "Region", string.Empty);
                var stateText = xmlOut.CreateTextNode(gocardless.Region);
                stateNode.AppendChild(stateText);
                goCardlessNode.AppendChild(stateNode);

                var postalCodeNode = xmlOut.CreateElement(string.Empty, "PostalCode", string.Empty);
                var postalCodeText = xmlOut.CreateTextNode(gocardless.PostalCode);
                postalCodeNode.AppendChild(postalCodeText);
                goCardlessNode.AppendChild(postalCodeNode);

                // Written under the name CountryCodeIso2, the same name
                // GoCardlessInitiateMandateRedirectFlow reads its prefill country from.
                var countryCodeNode = xmlOut.CreateElement(string.Empty, "CountryCodeIso2", string.Empty);
                var countryCodeText = xmlOut.CreateTextNode(gocardless.CountryCode);
                countryCodeNode.AppendChild(countryCodeText);
                goCardlessNode.AppendChild(countryCodeNode);
                
                var languageNode = xmlOut.CreateElement(string.Empty, "Language", string.Empty);
                var languageText = xmlOut.CreateTextNode(gocardless.Language);
                languageNode.AppendChild(languageText);
                goCardlessNode.AppendChild(languageNode);

                var swedishIdNode = xmlOut.CreateElement(string.Empty, "SwedishIdentityNo", string.Empty);
                var swedishIdText = xmlOut.CreateTextNode(gocardless.SwedishIdentiyNo);
                swedishIdNode.AppendChild(swedishIdText);
                goCardlessNode.AppendChild(swedishIdNode);
                
                var danishIdNode = xmlOut.CreateElement(string.Empty, "DanishIdentityNo", string.Empty);
                var danishIdText = xmlOut.CreateTextNode(gocardless.DanishIdentiyNo);
                danishIdNode.AppendChild(danishIdText);
                goCardlessNode.AppendChild(danishIdNode);
                
                // A StringWriter reports UTF-16 as its encoding, which matches the declaration
                // added above.
                var strWriter = new System.IO.StringWriter();
                var writer = System.Xml.XmlWriter.Create(strWriter);
                xmlOut.WriteTo(writer);
                // Flush is needed before reading the builder, otherwise output still buffered in
                // the XmlWriter would be missing from the returned string.
                writer.Flush();
                return strWriter.GetStringBuilder().ToString();                
            }
        }

        
        /// <summary>
        /// Reads the configuration XML, tags the matching iMIS party with a fresh session token,
        /// creates a GoCardless redirect flow and sends the browser to GoCardless. Nothing is
        /// returned; every failure adds one message to _errorOutputs and stops.
        /// </summary>
        private void GoCardlessInitiateMandateRedirectFlow(string goCardlessXmlString)
        {
            // This empty document is only a placeholder; Parse replaces it, and the catch returns
            // before it could be used.
            var gocardlessXmlChecked = new XDocument();
            try
            {
                gocardlessXmlChecked = XDocument.Parse(goCardlessXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("GoCardless XML: " + ex.Message);
                return;
            }

            // Checks only that each required element exists somewhere in the tree, at any depth.
            // Their first occurrences are read later without null checks, which is safe only
            // because of this test.
            if (!gocardlessXmlChecked.Descendants("SuccessRedirectUrl").Any()
                || !gocardlessXmlChecked.Descendants("Description").Any()
                || !gocardlessXmlChecked.Descendants("ID").Any())
            {
                _errorOutputs.Add("GoCardlessXml XML not valid.");
                return;
            }

            var gocardless = new GoCardlessZ.Init();
            using (gocardless)
            {
                // The "N" format gives 32 hex digits with no hyphens. The same value is stored on
                // the party and sent in the request so the two can be matched later.
                var sessionToken = Guid.NewGuid().ToString("N");
                // Queries and updates run under the "Manager" user rather than the visitor.
                var entityManager = new Asi.Soa.ClientServices.EntityManager("Manager");
                var iMisId = gocardlessXmlChecked.Descendants("ID").FirstOrDefault().Value;
                var queryData = new Asi.Soa.Core.DataContracts.QueryData("Party")
                {
                    Criteria = new CriteriaDataCollection
                    {
                        CriteriaData.Equal("PartyId", iMisId)
                    }
                };
                // Blocks on the asynchronous Find and keeps the first PartyData result; any other
                // result types are ignored.
                var party =
                    entityManager.Find(queryData).Result.OfType<Asi.Soa.Membership.DataContracts.PartyData>().FirstOrDefault();
                if (party != null)
                {
                    // Overwrites every existing GoCardlessToken alternate ID, compared
                    // case-insensitively, or adds one if none exist. This change stays in memory
                    // until entityManager.Update below, so if the POST fails the party is never
                    // saved.
                    if (party.AlternateIds.Any(aid => aid.IdType.Equals("GoCardlessToken", StringComparison.OrdinalIgnoreCase)))
                    {
                        foreach (var ai in party.AlternateIds.Where(ai => ai.IdType.Equals("GoCardlessToken", StringComparison.OrdinalIgnoreCase)))
                        {
                            ai.Id = sessionToken;
                        }
                    }
                    else
                    {
                        party.AlternateIds.Add(new AlternateIdData("GoCardlessToken", sessionToken));
                    }
                }
                else
                {
                    // An unknown ID stops here, before any HTTP request is sent.
                    _errorOutputs.Add("GoCardlessXml XML: iMIS ID does not exist.");
                    return;
                }

                // Each optional prefill field takes the first matching element's text, or an empty
                // string when the element is absent, so GoCardless receives empty strings rather
                // than missing fields.
                var customerInfo = new GoCardlessZ.JsonClasses.RedirectFlow.CreateRequest.Prefilled_Customer
                {
                    address_line1 = gocardlessXmlChecked.Descendants("AddressLine1").Any()
                    ? gocardlessXmlChecked.Descendants("AddressLine1").FirstOrDefault().Value
                    : string.Empty,
                    address_line2 = gocardlessXmlChecked.Descendants("AddressLine2").Any()
                    ? gocardlessXmlChecked.Descendants("AddressLine2").FirstOrDefault().Value
                    : string.Empty,
                    address_line3 = gocardlessXmlChecked.Descendants("AddressLine3").Any()
                    ? gocardlessXmlChecked.Descendants("AddressLine3").FirstOrDefault().Value
                    : string.Empty,
                    city = gocardlessXmlChecked.Descendants("City").Any()
                    ? gocardlessXmlChecked.Descendants("City").FirstOrDefault().Value
                    : string.Empty,
                    country_code = gocardlessXmlChecked.Descendants("CountryCodeIso2").Any()
                    ? gocardlessXmlChecked.Descendants("CountryCodeIso2").FirstOrDefault().Value
                    : string.Empty,
                    postal_code = gocardlessXmlChecked.Descendants("PostalCode").Any()
                    ? gocardlessXmlChecked.Descendants("PostalCode").FirstOrDefault().Value
                    : string.Empty,
                    email = gocardlessXmlChecked.Descendants("Email").Any()
                    ? gocardlessXmlChecked.Descendants("Email").FirstOrDefault().Value
                    : string.Empty,
                    given_name = gocardlessXmlChecked.Descendants("FirstName").Any()
                    ? gocardlessXmlChecked.Descendants("FirstName").FirstOrDefault().Value
                    : string.Empty,
                    family_name = gocardlessXmlChecked.Descendants("LastName").Any()
                    ? gocardlessXmlChecked.Descendants("LastName").FirstOrDefault().Value
                    : string.Empty,
                    company_name = gocardlessXmlChecked.Descendants("Company").Any()
                    ? gocardlessXmlChecked.Descendants("Company").FirstOrDefault().Value
                    : string.Empty
                };
                // The iMIS ID is appended as a query parameter. For example, a SuccessRedirectUrl
                // of /done with ID 123 becomes /done?iMISID=123, which is how the completion
                // request learns whose mandate it is.
                var payload =
                    new GoCardlessZ.JsonClasses.RedirectFlow.CreateRequest.Rootobject
                    {
                        redirect_flows = new GoCardlessZ.JsonClasses.RedirectFlow.CreateRequest.Redirect_Flows
                        {
                            description = gocardlessXmlChecked.Descendants("Description").FirstOrDefault().Value,
                            session_token = sessionToken,
                            success_redirect_url = gocardlessXmlChecked.Descendants("SuccessRedirectUrl").FirstOrDefault().Value + "?iMISID=" + iMisId,
                            prefilled_customer = customerInfo
                        }
                    };
                // Serialises the payload with Newtonsoft.Json into a UTF-8 body typed
                // application/json.
                var content = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");

                // The relative URI redirect_flows is resolved against the base address of the
                // helper's HttpClient, which must have one for the request to be sent.
                using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "redirect_flows")
                {
                    Content = content
                })
                {
                    // Sends synchronously by blocking on the task, so the page request waits for
                    // GoCardless to answer.
                    using (var response = gocardless.Client.SendAsync(req).GetAwaiter().GetResult())
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            var redirectFlowResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<GoCardlessZ.JsonClasses.RedirectFlow.CreateResponse.Rootobject>(body);

                            // Same overwrite-or-add rule as the token, here storing the id of the
                            // flow GoCardless just created under GoCardlessRE.
                            if (party.AlternateIds.Any(aid => aid.IdType.Equals("GoCardlessRE", StringComparison.OrdinalIgnoreCase)))
                            {
                                foreach (var ai in party.AlternateIds.Where(ai => ai.IdType.Equals("GoCardlessRE", StringComparison.OrdinalIgnoreCase)))
                                {
                                    ai.Id = redirectFlowResponse.redirect_flows.id;
                                }
                            }
                            else
                            {
                                party.AlternateIds.Add(new AlternateIdData("GoCardlessRE", redirectFlowResponse.redirect_flows.id));
                            }

                            // A single Update saves both alternate IDs together. If validation
                            // fails, the browser is not redirected, and the flow already created
                            // at GoCardless is not referenced by the party.
                            var validateResult = entityManager.Update(party);
                            if (!validateResult.IsValid)
                            {
                                _errorOutputs.Add("Error saving contact: " + validateResult.ValidationResults.Summary);
                                return;
                            }

                            // Passing false keeps the current request running instead of ending it
                            // with a thread abort; the client still receives the redirect.
                            Response.Redirect(redirectFlowResponse.redirect_flows.redirect_url, false);
                        }
                        else
                        {
                            // The response body is not read, so the page shows only this generic
                            // message and the party stays unsaved.
                            _errorOutputs.Add("Another error occurred");
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds the map's JavaScript from the marker XML and registers it to run on page load.
        /// When the XML is empty, the script uses whatever GoogleMapsMarkerDefinition already
        /// holds.
        /// </summary>
        private void GoogleMaps(CoDefinition.ControlCollection control, string googleMapsMarkersXml)
        {
            if (!string.IsNullOrEmpty(googleMapsMarkersXml))
            {
                var markerXml = new XDocument();
                try
                {
                    markerXml = XDocument.Parse(googleMapsMarkersXml);
                }
                catch (Exception ex)
                {
                    // Reports the parse message together with the inner exception and skips
                    // registering any script.
                    _errorOutputs.Add($"GoogleMapsMarkers XML: {ex.Message}<br>{ex.InnerException}");
                    return;
                }

                // Every Marker needs Lat, Lng, Title, Label, Icon and Description children,
                // because Element(...).Value is read without a null check.
                foreach (var element in markerXml.Descendants("Marker"))
                {
                    // Appends one JavaScript array per marker in the order position, title, label,
                    // icon, description, which is the order the script reads as definition[0] to
                    // definition[4]. Single quotes become double quotes so they cannot end the
                    // single-quoted strings. Icon is inserted unquoted as a raw expression. For
                    // example, Lat 51.5, Lng -0.1, Title Joe's, Label A, Icon null and an empty
                    // Description give [{lat: 51.5, lng: -0.1}, 'Joe"s', 'A', null, '' ],
                    GoogleMapsMarkerDefinition += "[{lat: " + element.Element("Lat").Value + ", lng: " + element.Element("Lng").Value + "}, '" + element.Element("Title").Value.Replace("'", "\"") + "', '" + element.Element("Label").Value.Replace("'", "\"") + "', " + element.Element("Icon").Value.Replace("'", "\"") + ", '" + element.Element("Description").Value.Replace("'", "\"") + "' ],";
                }
                
                // Removes the comma left after the last marker so the array literal ends cleanly.
                if(GoogleMapsMarkerDefinition.Length > 0)
                    GoogleMapsMarkerDefinition = GoogleMapsMarkerDefinition.Substring(0, GoogleMapsMarkerDefinition.Length - 1);

            }

            // With clustering on, markers are created without map: map and handed to
            // MarkerClusterer, whose image path is built from the site's scheme, host and
            // application root. With clustering off, each marker is attached to the map directly.
            // An info window is wired to a click only when the description is neither null nor
            // empty.
            string script = " \n            \n            var markerDefs = [ " + GoogleMapsMarkerDefinition + " ];\n            \n            function initMap() {\n\n            var map = new google.maps.Map(document.getElementById('map'), {\n                zoom: " + GoogleMapsZoom.ToString() + ",\n                center: " + GoogleMapsCenter + "\n            });\n\n            var markers = markerDefs.map(function (definition, i) {\n                var marker = new google.maps.Marker({\n                    position: definition[0],\n                    title: definition[1],\n                    label: definition[2],\n                    icon: definition[3]\n                    " + (GoogleMapsMarkerClustering ? "" : ", map: map") + "\n                });\n\n                if (definition[4] != null && definition[4] !== '' ) {\n                    var infowindow = new google.maps.InfoWindow({\n                        content: definition[4]\n                    });\n\n                    marker.addListener('click', function()\n                    {\n                        infowindow.open(map, marker);\n                    });\n                }\n\n                return marker;\n            });\n\n            " + (GoogleMapsMarkerClustering ? "var markerCluster = new MarkerClusterer(map, markers,{imagePath: '" + System.Web.HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority) + ResolveUrl("~/") + "iParts/Drarator/Flexible%20Formz/images/googlemaps/markerclusterer/m'});" : "") + "}";
                        
            // The key includes the control's id in "N" format so several map controls on one page
            // each register their own script. Registering against the update panel lets it run
            // after partial postbacks too, and the trailing initMap() call starts it immediately.
            System.Web.UI.ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + control.ControlId.ToString("N"), script + "initMap();", true);
        }

        /// <summary>
        /// Ensures a pending batch created today exists for the configured creator, creating one
        /// only if none is found. An empty input string does nothing and reports nothing.
        /// </summary>
        private void IboCreateBatch(string iboCreateBatchXmlString)
        {
            if (string.IsNullOrEmpty(iboCreateBatchXmlString)) return;

            var iboCreateBatchXmlChecked = new XDocument();
            try
            {
                iboCreateBatchXmlChecked = XDocument.Parse(iboCreateBatchXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Create Batch XML: " + ex.Message);
                return;
            }

            // All three elements must exist somewhere in the tree; their first occurrences are
            // read below without null checks.
            if (!iboCreateBatchXmlChecked.Descendants("CashAccountCode").Any()
                || !iboCreateBatchXmlChecked.Descendants("Description").Any()
                || !iboCreateBatchXmlChecked.Descendants("CreatedBy").Any())
            {
                _errorOutputs.Add("Create Batch XML not valid.");
                return;
            }

            var referenceData = Library.Extensions.CreateInstance<Asi.iBO.SystemConfig.CReferenceData>(Asi.iBO.iboAdmin.ConnectionString);
            // Batch lookup and creation run as the "Manager" web login.
            var userContact = Asi.iBO.ContactManagement.CContactUser.LoginByWebLogin("Manager");
            // This batch is built before the lookup but saved only if no matching batch is found.
            var batch =
                new Asi.iBO.Financials.CBatch(userContact)
                {
                    CashAccountCode = iboCreateBatchXmlChecked.Descendants("CashAccountCode").FirstOrDefault().Value,
                    Description = iboCreateBatchXmlChecked.Descendants("Description").FirstOrDefault().Value,
                    CreatedBy = iboCreateBatchXmlChecked.Descendants("CreatedBy").FirstOrDefault().Value
                };

            var batchExists = false;
            // Lists pending batches for the CreatedBy value taken from the XML.
            var batches = Asi.iBO.Financials.CBatch.GetBatches(userContact,
                Asi.iBO.Financials.BatchPostingStatus.Pending,
                iboCreateBatchXmlChecked.Descendants("CreatedBy").FirstOrDefault().Value);
            // The loop does not stop at a match, so if several pending batches were created today,
            // the last one listed is kept.
            foreach (var b in batches)
            {
                if (b.DateCreated.Date.Equals(DateTime.Today.Date))
                {
                    batch = b;
                    batchExists = true;
                }
            }

            // A batch found above is left unchanged; its cash account and description are not
            // compared with the XML values.
            if (!batchExists)
            {
                batch.Save();
            }
        }
    }
}
