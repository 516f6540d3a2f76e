// Stand-in for the host program's core data contracts (Asi.Soa.Core.DataContracts).
namespace Asi.Soa.Core.DataContracts
{
    public class CurrencyData
    {
        public string CurrencyCode { get; set; }
    }

    public struct MonetaryAmountData
    {
        public MonetaryAmountData(decimal amount, CurrencyData currency) { Amount = amount; Currency = currency; }
        public decimal Amount { get; set; }
        public CurrencyData Currency { get; set; }
    }

    public struct QuantityData
    {
        public QuantityData(decimal amount) { Amount = amount; }
        public decimal Amount { get; set; }
    }
}
