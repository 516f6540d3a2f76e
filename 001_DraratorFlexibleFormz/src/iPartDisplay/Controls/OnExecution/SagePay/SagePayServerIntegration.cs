using Opayo.IntegrationKit.Standard;
using Opayo.IntegrationKit.Standard.Messages;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay
{
    /// <summary>
    /// Opayo Server: registers a payment with the kit, which answers with the page to send the
    /// payer to. The last request and answer are kept as query strings.
    /// </summary>
    public class SagePayServerIntegration
    {
        public string RequestQueryString { get; private set; }
        public string ResponseQueryString { get; private set; }

        public IServerPayment ServerPaymentRequest()
        {
            return new DataObject();
        }

        public IServerPaymentResult GetServerPaymentRequest(IServerPayment request, string url)
        {
            RequestQueryString = SagePayAPIIntegration.QueryString(request, typeof(IServerPayment));
            IServerPaymentResult result = Gateway.Send((DataObject)request, url);
            ResponseQueryString = SagePayAPIIntegration.QueryString(result, typeof(IServerPaymentResult));
            return result;
        }
    }
}
