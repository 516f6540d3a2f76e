using Opayo.IntegrationKit.Standard;
using Opayo.IntegrationKit.Standard.Messages;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay
{
    /// <summary>
    /// Opayo shared (admin) requests on an earlier transaction: voiding it.
    /// </summary>
    public class SagePayAdminIntegration
    {
        public IVoidRequest VoidRequest()
        {
            return new DataObject();
        }

        public IBasicResult DoVoid(IVoidRequest request, string url)
        {
            return Gateway.Send((DataObject)request, url);
        }
    }
}
