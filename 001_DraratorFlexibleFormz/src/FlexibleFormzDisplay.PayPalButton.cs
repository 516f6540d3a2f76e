/*
 * Renders a PayPal checkout button, backed by Braintree, for one form control and wires it to
 * other controls already on the form. After a license check, the Braintree access token and
 * sandbox flag are read from System_Params, the token is decrypted, and both are kept in the page
 * Cache. The code then finds a hidden amount field and a submit button by the IDs held in the
 * control's Class and Dll values. It registers a startup script that renders the button, posts the
 * authorized payment to a web service, stores the returned transaction ID and clicks the button.
 * Saml only runs a license check, and EndRequest ends the HTTP response with a given status.
 */
using Asi.iBO;
using Asi.Web.UI;
using Asi.Web.UI.WebControls;
using Braintree;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        private void PayPalButton(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv, bool designMode)
        {
            // If the license is invalid, its error is shown in the row and no button, script or
            // hidden field is produced.
            DraratorLicense draratorLicense = CheckDraratorLicense("Zentso.WebToolz.BrainTree");
            if (!draratorLicense.Valid)
            {
                rowDiv.Controls.Add(new StyledLabel
                {
                    RenderPanelField = true,
                    Text = draratorLicense.ErrorMessage
                });
                return;
            }
            string accessToken = string.Empty;
            bool isSandbox = true;
            // Both database reads happen only on a cache miss for the token. On a hit, a missing
            // sandbox entry falls back to the initial true.
            if (Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken"] == null)
            {
                try
                {
                    using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
                    {
                        connection.Open();
                        using (SqlCommand command = new SqlCommand())
                        {
                            command.Connection = connection;
                            command.CommandText = "SELECT LongValue FROM System_Params WHERE ParameterName = 'Zentso.WebToolz.BrainTreeGatway.AccessToken'";
                            command.CommandType = CommandType.Text;
                            // ExecuteScalar gives null when no row matches, and the
                            // null-conditional turns that into null, which the empty check below
                            // catches.
                            accessToken = command.ExecuteScalar()?.ToString();
                            if (!string.IsNullOrEmpty(accessToken)) accessToken = new CCrypto().Decrypt(accessToken);
                            else
                            {
                                // Returning before the Cache write leaves the token uncached, so
                                // the next render queries again.
                                _errorOutputs.Add("BrainTree: AccessToken is not set");
                                return;
                            }
                            Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken"] = accessToken;
                        }
                        using (SqlCommand sandboxCommand = new SqlCommand())
                        {
                            sandboxCommand.Connection = connection;
                            sandboxCommand.CommandText = "SELECT ShortValue FROM System_Params WHERE ParameterName = 'Zentso.WebToolz.BrainTreeGatway.Sandbox'";
                            sandboxCommand.CommandType = CommandType.Text;
                            // Sandbox is on only for the exact text "1" or "true". For example,
                            // "True" or "0" gives production, because the comparison is
                            // case-sensitive.
                            isSandbox = (sandboxCommand.ExecuteScalar()?.ToString() == "1" || sandboxCommand.ExecuteScalar()?.ToString() == "true");
                            Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken.Sandbox"] = isSandbox;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any failure, such as opening the connection, the query or the decryption,
                    // becomes a form error, and no button is rendered.
                    _errorOutputs.Add("BrainTree: " + exception.Message);
                    return;
                }
            }
            else
            {
                accessToken = Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken"].ToString();
                isSandbox = Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken.Sandbox"] as bool? ?? isSandbox;
            }
            BraintreeGateway gateway = new BraintreeGateway(accessToken);

            // ID and Name are both built from the ControlId in "N" format, and ClientIDMode is
            // Static, so the script can select this input with '#' plus its Name.
            HtmlInputHidden hidden = new HtmlInputHidden
            {
                ID = "PayPalHiddenInput" + control.ControlId.ToString("N"),
                ClientIDMode = ClientIDMode.Static,
                Name = "PayPalHiddenInput" + control.ControlId.ToString("N")
            };

            // This static ID is the element the script's render call targets at its end.
            Panel panel = new Panel
            {
                ID = "PayPalButton" + control.ControlId.ToString("N"),
                Visible = ShowControl(control.ShowHide, control.Label, true),
                ClientIDMode = ClientIDMode.Static
            };

            if (!string.IsNullOrEmpty(control.DataAttributes))
            {
                string[] atts = control.DataAttributes.Split(';');
                foreach (string att in atts)
                {
                    // Entries look like key=value and are split on the first '=' only, with quotes
                    // removed. For example, data-x="a=b" becomes the attribute data-x with value
                    // a=b. Entries without '=' are skipped.
                    if (att.Contains("=")) panel.Attributes.Add(att.Split('=')[0], att.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                }
            }
            if (designMode) panel.Enabled = false;
            // A space is inserted only when the panel already has a class, so no leading space is
            // produced.
            panel.CssClass = $"{panel.CssClass}{(panel.CssClass.Length > 0 ? " " : string.Empty)}{control.CssClass}";

            // The amount field and the submit button are searched for among controls already built
            // under ControlWrapper, so they must be created before this control. The first match
            // by ID is used.
            HiddenField amount = ControlUtilities.FindDescendants<HiddenField>(ControlWrapper).FirstOrDefault(tb => tb.ID.Equals(control.Class));
            StyledButton button = ControlUtilities.FindDescendants<StyledButton>(ControlWrapper).FirstOrDefault(tb => tb.ID.Equals(control.Dll));
            // If either control is missing, a message with this control's ID takes the button's
            // place in the current column or row.
            if (amount == null || button == null)
            {
                if (columnAdded)
                {
                    columnDiv.Controls.Add(new StyledLabel { ID = control.ControlId.ToString("N"), Text = $"Control Id(s) are missing." });
                }
                else
                {
                    rowDiv.Controls.Add(new StyledLabel { ID = control.ControlId.ToString("N"), Text = $"Control Id(s) are missing." });
                }
                return;
            }
            // One client token is generated for each environment slot, and env picks which one
            // PayPal uses. The amount is read from the hidden field when payment starts, and the
            // currency is fixed to GBP. On authorize, the nonce, amount, control.Values and
            // payload are posted to braintreetransaction.aspx. An Error response alerts its
            // Result. Otherwise the TransactionID is written to the hidden input and the button is
            // clicked to post the form.
            string script = $@"
                                                paypal.Button.render({{
                                                  braintree: braintree,
		                                          client: {{
			                                        production: '{gateway.ClientToken.Generate()}',
			                                        sandbox: '{gateway.ClientToken.Generate()}'
		                                          }},
		                                          env: '{(isSandbox ? "sandbox" : "production")}', 
		                                          commit: true, // This will add the transaction amount to the PayPal button
                                                  style: {{
                                                            label: 'paypal',
                                                            size:  'responsive',    // small | medium | large | responsive
                                                            shape: 'pill',     // pill | rect
                                                            color: 'gold'      // gold | blue | silver | black
                                                  }},
		                                          payment: function (data, actions) {{
			                                        return actions.braintree.create({{
			                                          flow: 'checkout', // Required
			                                          amount: jQuery('#{amount.ClientID}').val() , // Required
			                                          currency: 'GBP', // Required
			                                          intent: 'sale'
			                                        }});
		                                          }},

		                                          onAuthorize: function (payload) {{
                                                    var payPalsettings{control.ControlId:N} = {{
                                                      ""async"": true,
                                                      ""url"": ""{BaseUrl}iparts/drarator/flexible%20formz/webservices/braintreetransaction.aspx"",//?amount=\"" + jQuery('#{amount.ClientID}').val() + ""&OrderId="" + payload.orderID + ""&PayerId="" + payload.payerID,
                                                      ""method"": ""POST"",
                                                      ""data"": {{ ""nonce"" : payload.nonce, ""amount"" : jQuery('#{amount.ClientID}').val(), ""emailDescription"" : ""{control.Values}"", ""payload"" : payload }}
                                                    }}

                                                    jQuery.ajax(payPalsettings{control.ControlId:N}).done(function (response) {{
                                                            console.log(response); 
                                                            if(response.Error) alert(response.Result);
                                                            else {{
                                                                jQuery('#{hidden.Name}').val(response.TransactionID);
                                                                jQuery('#{button.ClientID}').trigger('click');
                                                            }}
                                                    }});
                                                  }},
		                                        }}, '#PayPalButton{control.ControlId:N}');
                                            ";
            // Registering on the update panel makes the script run after partial postbacks too.
            // The key includes the panel ID, so each control's script is registered once.
            ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + panel.ID, script, true);
            // The panel and the hidden field go into the open column if there is one, and
            // otherwise straight into the row.
            if (columnAdded)
            {
                columnDiv.Controls.Add(panel);
                columnDiv.Controls.Add(hidden);
            }
            else
            {
                rowDiv.Controls.Add(panel);
                rowDiv.Controls.Add(hidden);
            }
        }
        /// <summary>
        /// Only checks the license. On failure it shows the error and clears _plusLicenseValid, and
        /// on success it does nothing.
        /// </summary>
        private void Saml(ref bool columnAdded, ref HtmlGenericControl rowDiv)
        {
            DraratorLicense draratorLicense = CheckDraratorLicense("Zentso.WebToolz.Plus");
            if (!draratorLicense.Valid)
            {
                rowDiv.Controls.Add(new StyledLabel
                {
                    RenderPanelField = true,
                    Text = draratorLicense.ErrorMessage
                });
                _plusLicenseValid = false;
                return;
            }
        }
        /// <summary>
        /// The status is set and flushed, the body is suppressed, and the request is completed
        /// before Response.End, which in ASP.NET stops the rest of the page from running by
        /// throwing.
        /// </summary>
        private void EndRequest(HttpStatusCode statusCode)
        {
            HttpContext.Current.Response.StatusCode = (int)statusCode;
            HttpContext.Current.Response.Flush();
            HttpContext.Current.Response.SuppressContent = true;
            HttpContext.Current.ApplicationInstance.CompleteRequest();
            HttpContext.Current.Response.End();
        }
    }
}
