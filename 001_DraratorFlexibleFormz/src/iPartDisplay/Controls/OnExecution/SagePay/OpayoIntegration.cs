using Opayo.IntegrationKit.Standard;
using Opayo.IntegrationKit.Standard.Messages;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay
{
    /// <summary>
    /// Opayo Direct: the card details go with the payment request to the kit.
    /// </summary>
    public class OpayoIntegration
    {
        public IDirectPayment DirectPaymentRequest()
        {
            return new DataObject();
        }

        public IDirectPaymentResult ProcessDirectPaymentRequest(IDirectPayment request, string url)
        {
            return Gateway.Send((DataObject)request, url);
        }
    }
}
