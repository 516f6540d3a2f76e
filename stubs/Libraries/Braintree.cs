// Stand-in for Braintree (the Braintree/PayPal payments SDK): no network; the gateway hands out no
// client token, so nothing can be paid through it.
namespace Braintree
{
    public class BraintreeGateway
    {
        public BraintreeGateway(string accessToken) { }
        public ClientTokenGateway ClientToken { get; } = new ClientTokenGateway();
    }

    public class ClientTokenGateway
    {
        public string Generate() => string.Empty;
    }
}
