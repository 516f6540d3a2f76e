using System;
using System.Globalization;
using System.Web.UI;
using Braintree;
using Newtonsoft.Json;

namespace Drarator.FlexibleFormz.WebServices
{
    /// <summary>
    /// Where the PayPal button (BrainTreePayPalCheckout) posts the payment its payer authorised: makes the sale of
    /// "amount" with the payment method "nonce" through the Braintree gateway, and answers { Error, Result, TransactionID }.
    /// </summary>
    public class BraintreeTransaction : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The access token as the button keeps it, read from System_Params.
            var accessToken = Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken"]?.ToString();
            var answer = new { Error = true, Result = "BrainTree: AccessToken is not set", TransactionID = string.Empty };
            if (!string.IsNullOrEmpty(accessToken))
            {
                var result = new BraintreeGateway(accessToken).Transaction.Sale(new TransactionRequest
                {
                    Amount = decimal.Parse(Request.Form["amount"], CultureInfo.InvariantCulture),
                    PaymentMethodNonce = Request.Form["nonce"],
                    Options = new TransactionOptionsRequest
                    {
                        SubmitForSettlement = true,
                        // Shown to the payer in PayPal's e-mail receipt.
                        PayPal = new TransactionOptionsPayPalRequest { Description = Request.Form["emailDescription"] }
                    }
                });
                answer = result.IsSuccess()
                    ? new { Error = false, Result = string.Empty, TransactionID = result.Target.Id }
                    : new { Error = true, Result = result.Message, TransactionID = string.Empty };
            }

            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(JsonConvert.SerializeObject(answer));
            Response.End();
        }
    }
}
