// Stand-in for the host program's client services (namespace Asi.Soa.ClientServices): the entity manager keeps
// the entities it is given in memory for the life of the process and answers finds from them; the
// cart, event and communication managers work on the entities it holds. Submitting a cart (payment)
// is declined unless a test makes it paid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Asi.Soa.Commerce.DataContracts;
using Asi.Soa.Communications.DataContracts;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Events.DataContracts;

namespace Asi.Soa.ClientServices
{
    public class EntityManager
    {
        private static readonly List<object> Entities = new List<object>();
        private static int _lastId;

        public EntityManager() { }

        /// <summary>
        /// The user name is ignored in this stub: every EntityManager shares the one static store,
        /// whoever it is made for, unlike the host's manager, which is created to act for that
        /// user.
        /// </summary>
        public EntityManager(string userName) { }

        /// <summary>"PersonData : PartyData" is of entity type "Party".</summary>
        private static string EntityTypeName(Type type)
        {
            while (type.BaseType != typeof(object)) type = type.BaseType;
            return type.Name.EndsWith("Data") ? type.Name.Substring(0, type.Name.Length - 4) : type.Name;
        }

        /// <summary>The entity's id property ("PartyId" for a party), if it has one.</summary>
        private static PropertyInfo KeyProperty(object entity) => entity.GetType().GetProperty(EntityTypeName(entity.GetType()) + "Id");

        private static bool SameEntity(object stored, object entity)
        {
            if (ReferenceEquals(stored, entity)) return true;
            if (EntityTypeName(stored.GetType()) != EntityTypeName(entity.GetType())) return false;
            var key = KeyProperty(entity);
            return key != null && key.GetValue(entity) != null && Equals(key.GetValue(stored), key.GetValue(entity));
        }

        /// <summary>A property of the entity, or of one of its parts (e.g. "FirstName" of a person's name); false if it has none.</summary>
        private static bool TryPropertyValue(object entity, string name, out object value)
        {
            foreach (var owner in new[] { entity }.Concat(entity.GetType().GetProperties()
                         .Where(p => p.GetIndexParameters().Length == 0 && p.PropertyType.IsClass && p.PropertyType != typeof(string))
                         .Select(p => p.GetValue(entity)).Where(v => v != null)))
            {
                var property = owner.GetType().GetProperty(name);
                if (property == null) continue;
                value = property.GetValue(owner);
                return true;
            }
            value = null;
            return false;
        }

        private static bool Matches(object entity, CriteriaData criteria) =>
            TryPropertyValue(entity, criteria.PropertyName, out var value) &&
            criteria.Values.Any(v => string.Equals(v, Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));

        public FindResultsData Find(QueryData query)
        {
            List<object> found;
            lock (Entities)
                found = Entities.Where(e => EntityTypeName(e.GetType()) == query.EntityTypeName && query.Criteria.All(c => Matches(e, c))).ToList();
            if (query.SortFields != null)
                foreach (var sort in query.SortFields.Reverse())
                    found = found.OrderBy(e => TryPropertyValue(e, sort.PropertyName, out var value) ? value : null).ToList();
            return new FindResultsData { Result = found };
        }

        private static ValidateResultsData<T> Result<T>(T entity, string error)
        {
            var result = new ValidateResultsData<T> { Entity = entity };
            if (error != null) result.ValidationResults.Errors.Add(new ValidationResultData(error));
            return result;
        }

        public ValidateResultsData<T> Add<T>(T entity)
        {
            lock (Entities)
            {
                var key = KeyProperty(entity);
                if (key != null && string.IsNullOrEmpty(key.GetValue(entity) as string))
                    key.SetValue(entity, Interlocked.Increment(ref _lastId).ToString(CultureInfo.InvariantCulture));
                if (Entities.Any(e => SameEntity(e, entity)))
                    return Result(entity, EntityTypeName(typeof(T)) + " already exists.");
                Entities.Add(entity);
            }
            return Result(entity, null);
        }

        public ValidateResultsData<T> Update<T>(T entity)
        {
            lock (Entities)
            {
                var index = Entities.FindIndex(e => SameEntity(e, entity));
                if (index < 0) return Result(entity, EntityTypeName(typeof(T)) + " not found.");
                Entities[index] = entity;
            }
            return Result(entity, null);
        }

        public void Delete<T>(T entity)
        {
            lock (Entities) Entities.RemoveAll(e => SameEntity(e, entity));
        }

        /// <summary>Only a test's own call sets this: carts submitted meanwhile are paid.</summary>
        public static bool PaymentsPaid;

        /// <summary>Submitting a cart takes its payments: declined here, unless a test made them paid; a paid one gives the
        /// submitted order (numbered, one invoice), the cart itself left as it was.</summary>
        public ValidateResultsData Execute(CartSubmissionRequest request)
        {
            if (!PaymentsPaid) return Result(request.Cart, "Payment declined.");
            var id = Interlocked.Increment(ref _lastId).ToString(CultureInfo.InvariantCulture);
            var combo = request.Cart.ComboOrder;
            return Result(new CartData { CartId = request.Cart.CartId, UserId = request.Cart.UserId, ComboOrder = new ComboOrderData { Currency = combo.Currency,
                Order = new OrderData { OrderNumber = id, Currency = combo.Order.Currency, Lines = combo.Order.Lines, SoldToCustomerParty = combo.Order.SoldToCustomerParty },
                Invoices = { new InvoiceSummaryData { InvoiceId = id, InvoiceNumber = id, Balance = new MonetaryAmountData(0, combo.Currency) } }, Payments = combo.Payments } }, null);
        }
    }

    /// <summary>The cart of one party, kept by the entity manager (a new empty one is stored on first use).</summary>
    public class CartManager
    {
        private readonly EntityManager _entityManager;

        public CartManager(EntityManager entityManager) : this(entityManager, Asi.AppContext.CurrentIdentity.LoginIdentity) { }

        public CartManager(EntityManager entityManager, string partyId)
        {
            _entityManager = entityManager;
            Cart = entityManager.Find(new QueryData("Cart").AddCriteria(CriteriaData.Equal("UserId", partyId))).Result.Cast<CartData>().FirstOrDefault();
            if (Cart != null) return;
            var currency = new CurrencyData { CurrencyCode = RegionInfo.CurrentRegion.ISOCurrencySymbol };
            Cart = new CartData
            {
                CartId = Guid.NewGuid().ToString(),
                UserId = partyId,
                UpdatedBy = partyId,
                ComboOrder = new ComboOrderData { Currency = currency, Order = new OrderData { Currency = currency } }
            };
            entityManager.Add(Cart);
        }

        public CartData Cart { get; }

        public int ItemCount => Cart.ComboOrder.Order.Lines.Count;

        public bool CartIsEmpty => ItemCount == 0;

        public ValidateResultsData<CartData> SaveCart()
        {
            var order = Cart.ComboOrder.Order;
            // The total here is only the sum of unit price times quantity, with missing prices or
            // quantities counted as zero; the order's Pricing, promotions and discount codes play
            // no part, unlike the host, which prices the cart itself.
            order.OrderTotal = new MonetaryAmountData(order.Lines.Sum(l => (l.UnitPrice?.Amount ?? 0) * (l.QuantityOrdered?.Amount ?? 0)), order.Currency);
            return _entityManager.Update(Cart);
        }

        /// <summary>
        /// This stub checks nothing and never reports an error, unlike the host's ValidateCart,
        /// which checks the cart and can return validation errors.
        /// </summary>
        public ValidateResultsData<CartData> ValidateCart() => new ValidateResultsData<CartData> { Entity = Cart };

        public ValidateResultsData<CartData> SubmitCart() => (ValidateResultsData<CartData>)_entityManager.Execute(new CartSubmissionRequest { Cart = Cart });

        public void DeleteCart() => _entityManager.Delete(Cart);
    }

    /// <summary>Registrations for one event (an event the entity manager holds), put in the payer's cart.</summary>
    public class EventManager
    {
        private readonly EntityManager _entityManager;

        public EventManager(EntityManager entityManager, string eventKey)
        {
            _entityManager = entityManager;
            Event = entityManager.Find(new QueryData("Event").AddCriteria(CriteriaData.Equal("EventId", eventKey))).Result.Cast<EventData>().FirstOrDefault()
                ?? throw new ArgumentException("Event not found: " + eventKey);
        }

        public EventData Event { get; }

        private void AddLine(string payorPartyId, EventOrderLineData line)
        {
            var cart = new CartManager(_entityManager, payorPartyId);
            line.OrderLineId = Guid.NewGuid().ToString();
            line.LineNumber = cart.ItemCount + 1;
            line.Event = new EventSummaryData { EventId = Event.EventId };
            line.QuantityOrdered = new QuantityData(1);
            // Each registration line is priced at zero in this stub, unlike the host, which prices
            // registrations from the event; the cart total stays zero unless
            // OverrideFunctionPriceInCart sets a price.
            line.UnitPrice = new MonetaryAmountData(0, cart.Cart.ComboOrder.Order.Currency);
            cart.Cart.ComboOrder.Order.Lines.Add(line);
            cart.SaveCart();
        }

        public void Register(string payorPartyId, string registrantPartyId) =>
            AddLine(payorPartyId, new EventOrderLineData { RegistrantPartyId = registrantPartyId });

        public void RegisterRegistrationOption(string payorPartyId, string registrantPartyId, string eventFunctionId) =>
            RegisterFunction(payorPartyId, registrantPartyId, eventFunctionId);

        public void RegisterFunction(string payorPartyId, string registrantPartyId, string eventFunctionId) =>
            AddLine(payorPartyId, new EventFunctionOrderLineData { RegistrantPartyId = registrantPartyId, EventFunctionId = eventFunctionId });

        public void OverrideFunctionPriceInCart(string eventFunctionId, string payorPartyId, string registrantPartyId, MonetaryAmountData price)
        {
            var cart = new CartManager(_entityManager, payorPartyId);
            foreach (var line in cart.Cart.ComboOrder.Order.Lines.OfType<EventFunctionOrderLineData>()
                         .Where(l => l.EventFunctionId == eventFunctionId && l.RegistrantPartyId == registrantPartyId && l.Event.EventId == Event.EventId))
            {
                line.UnitPrice = price;
                line.IsUnitPriceOverridden = true;
            }
            cart.SaveCart();
        }
    }

    public class CommunicationManager
    {
        private readonly EntityManager _entityManager;

        public CommunicationManager(EntityManager entityManager) { _entityManager = entityManager; }

        public CommunicationData FindByDocumentVersionKey(Guid documentVersionKey) =>
            _entityManager.Find(new QueryData("Communication").AddCriteria(CriteriaData.Equal("DocumentVersionKey", documentVersionKey.ToString())))
                .Result.Cast<CommunicationData>().FirstOrDefault();
    }
}
