/*
 * Flattens a tree of commerce order lines into a flat list of leaf cart entries. GetCartListings
 * walks each top-level line and merges in what the recursive GetLeafListings returns. A line with
 * children adds only its descendants, and a childless line becomes one entry. Lists travel upward
 * through each returned object's Cart field.
 */
using System.Collections.Generic;
using System.Linq;
using Asi.Soa.Commerce.DataContracts;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Events.DataContracts;

namespace Drarator.FlexibleFormz
{
    public class CartListing
    {
        /// <summary>
        /// Created in the constructor and readonly, so it is never null, though its contents can
        /// change.
        /// </summary>
        public readonly List<CartListing> Cart;

        public CartListing()
        {
            Cart = new List<CartListing>();
        }

        public string ProductCode { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
        public CurrencyData Currency { get; set; }
        public string Type { get; set; }

        public decimal QuantityOrdered { get; set; }

        /// <summary>
        /// Order follows a depth-first walk: a line with children A and B, then a childless line C,
        /// yields [A, B, C]. The instance it is called on is not used.
        /// </summary>
        public List<CartListing> GetCartListings(OrderLineDataCollection lines)
        {
            var cartListing = new CartListing();

            foreach (var orderLineData in lines)
                cartListing.Cart.AddRange(GetLeafListings(orderLineData).Cart);

            return cartListing.Cart;
        }

        private CartListing GetLeafListings(OrderLineData line)
        {
            var cartListing = new CartListing();

            // A null or an empty ChildOrderLines both count as a leaf.
            if (line.ChildOrderLines != null && line.ChildOrderLines.Any())
            {
                foreach (var childLine in line.ChildOrderLines)
                    cartListing.Cart.AddRange(GetLeafListings(childLine).Cart);
            }
            else
            {
                // Event lines are keyed by event id, all others by item code, and Type records
                // which key was used.
                if (line is EventOrderLineData)
                {
                    cartListing.Type = "Event";
                    cartListing.ProductCode = (line as EventOrderLineData).Event.EventId;
                }
                else
                {
                    cartListing.ProductCode = line.Item.ItemCode;
                    cartListing.Type = "Order";
                }

                cartListing.UnitPrice = line.UnitPrice.Value.Amount;
                cartListing.QuantityOrdered = line.QuantityOrdered.Value.Amount;
                // Amount takes the unit price, not price times quantity, which stays in
                // QuantityOrdered.
                cartListing.Amount = line.UnitPrice.Value.Amount;
                cartListing.Currency = line.UnitPrice.Value.Currency;

                // A leaf returns itself inside its own Cart, so the caller's AddRange copies that
                // single entry.
                cartListing.Cart.Add(cartListing);
            }

            return cartListing;
        }

        private List<CartListing> GetCartListing(OrderLineDataCollection lines)
        {
            var cartListing = new CartListing();

            foreach (var line in lines)
            {
                if (line.ChildOrderLines != null && line.ChildOrderLines.Any())
                {
                    cartListing.Cart.AddRange(GetCartListing(line.ChildOrderLines));
                }
                else
                {
                    if (line is EventOrderLineData)
                    {
                        cartListing.Type = "Event";
                        cartListing.ProductCode = (line as EventOrderLineData).Event.EventId;
                    }
                    else
                    {
                        cartListing.ProductCode = line.Item.ItemCode;
                        cartListing.Type = "Order";
                    }

                    cartListing.Amount = line.UnitPrice.Value.Amount;
                    cartListing.Currency = line.UnitPrice.Value.Currency;

                    cartListing.Cart.Add(cartListing);
                }
            }

            return cartListing.Cart.Distinct().ToList();
        }
    }
}
