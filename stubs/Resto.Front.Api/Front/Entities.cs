// Stand-in for the host program's SDK: the in-memory front's orders, items, payments, clients and screens, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.StandIn
{
    /// <summary>A stored order is never changed: an edit changes a copy, which then replaces it.</summary>
    public abstract class Copyable
    {
        internal virtual Copyable Copy() => (Copyable)MemberwiseClone();

        internal static List<T> CopyAll<T>(List<T> list) where T : Copyable => list.Select(x => (T)x.Copy()).ToList();
    }

    public class Order : Copyable, IOrder
    {
        internal List<CookingItem> items = new List<CookingItem>();
        internal List<IOrderGuestItem> guests = new List<IOrderGuestItem>();
        internal List<PaymentItem> payments = new List<PaymentItem>();
        internal List<ITable> tables = new List<ITable>();
        internal List<Guid> customerIds = new List<Guid>();
        internal Dictionary<string, string> externalData = new Dictionary<string, string>();

        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public IUser Waiter { get; set; }
        public IReadOnlyList<ITable> Tables => tables;
        /// <summary>
        /// Reserve is always null in this stub, while the real order gives the reservation it is
        /// linked to.
        /// </summary>
        public IReserve Reserve => null;
        public decimal FullSum => items.Sum(i => i.Sum);
        /// <summary>
        /// ResultSum always equals FullSum in this stub because no discounts or surcharges exist,
        /// while in the real front ResultSum includes them.
        /// </summary>
        public decimal ResultSum => FullSum;
        public decimal ProcessedPaymentsSum => payments.Where(p => p.Status == PaymentStatus.Approved).Sum(p => p.Sum);
        public IReadOnlyList<IOrderRootItem> Items => items;
        public IReadOnlyList<IOrderGuestItem> Guests => guests;
        /// <summary>
        /// AppliedDiscounts is always empty in this stub, while the real order lists the discounts
        /// applied to it.
        /// </summary>
        public IReadOnlyList<IDiscountItem> AppliedDiscounts => new IDiscountItem[0];
        public IReadOnlyList<IPaymentItem> Payments => payments;
        public IReadOnlyList<Guid> CustomerIds => customerIds;
        public bool IsBanquetOrder { get; set; }
        public bool IsFastFoodOrder { get; set; }
        public string ExternalNumber { get; set; }
        public string Comment { get; set; }
        public string OriginName { get; set; }
        public IOrderType OrderType { get; set; }

        internal override Copyable Copy()
        {
            var o = (Order)base.Copy();
            o.items = CopyAll(items);
            o.payments = CopyAll(payments);
            o.guests = guests.ToList();
            o.tables = tables.ToList();
            o.customerIds = customerIds.ToList();
            o.externalData = new Dictionary<string, string>(externalData);
            return o;
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public string Phone { get; set; }
        public string Address { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public string DeliveryComment { get; set; }
        public DateTime? CancelTime { get; set; }
        public IDeliveryCancelCause CancelCause { get; set; }
    }

    public class Guest : IOrderGuestItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class ItemComment : IOrderItemComment
    {
        public string Comment { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>A product or compound item; Sum is what it adds to the order.</summary>
    public abstract class CookingItem : Copyable, IOrderCookingItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
        public decimal Amount { get; set; } = 1;
        public IProductSize Size { get; set; }
        public IOrderItemComment Comment { get; set; }
        public IOrderGuestItemStub Guest { get; set; }
        internal abstract decimal Sum { get; }
        /// <summary>The lists of modifiers of the item; a new modifier goes to the first.</summary>
        internal abstract IEnumerable<List<ModifierItem>> ModifierLists { get; }
    }

    public class ProductItem : CookingItem, IOrderProductItem
    {
        internal List<ModifierItem> modifiers = new List<ModifierItem>();

        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum => Price * Amount;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => modifiers;
        internal override decimal Sum => ResultSum + modifiers.Sum(m => m.ResultSum);
        internal override IEnumerable<List<ModifierItem>> ModifierLists => new[] { modifiers };

        internal override Copyable Copy()
        {
            var i = (ProductItem)base.Copy();
            i.modifiers = CopyAll(modifiers);
            return i;
        }
    }

    public class CompoundItem : CookingItem, IOrderCompoundItem
    {
        internal Component primary, secondary;
        internal List<ModifierItem> common = new List<ModifierItem>();

        public ICompoundItemTemplate Template { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent => primary;
        public IOrderCompoundItemComponent SecondaryComponent => secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => common;
        internal IEnumerable<Component> Components => new[] { primary, secondary }.Where(c => c != null);
        internal override decimal Sum => Components.Sum(c => c.ResultSum + c.modifiers.Sum(m => m.ResultSum)) + common.Sum(m => m.ResultSum);
        internal override IEnumerable<List<ModifierItem>> ModifierLists => new[] { common }.Concat(Components.Select(c => c.modifiers));

        internal override Copyable Copy()
        {
            var i = (CompoundItem)base.Copy();
            i.primary = primary?.CopyFor(i);
            i.secondary = secondary?.CopyFor(i);
            i.common = CopyAll(common);
            return i;
        }
    }

    /// <summary>A component of a compound item; it counts as many times as the compound.</summary>
    public class Component : Copyable, IOrderCompoundItemComponent
    {
        internal CompoundItem parent;
        internal List<ModifierItem> modifiers = new List<ModifierItem>();

        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price;
        public decimal ResultSum => Price * parent.Amount;
        public IReadOnlyList<IOrderModifierItem> Modifiers => modifiers;

        internal Component CopyFor(CompoundItem compound)
        {
            var c = (Component)Copy();
            c.parent = compound;
            c.modifiers = CopyAll(modifiers);
            return c;
        }
    }

    public class ModifierItem : Copyable, IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public IProductGroup ProductGroup { get; set; }
        public int Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price;
        public decimal ResultSum => Price * Amount;
    }

    /// <summary>Status Approved means processed: external items are processed when added, the others by PayOrder.</summary>
    public class PaymentItem : Copyable, IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsProcessedExternally { get; set; }
        public IPaymentItemAdditionalData AdditionalData { get; set; }
    }

    /// <summary>Key is the payment system key; null for the front's own types.</summary>
    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string Key { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<PhoneDto> Phones { get; set; }
    }

    public class OrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class DeliveryCancelCause : IDeliveryCancelCause
    {
        public string Name { get; set; }
    }

    /// <summary>Screens that a caller passes to Notifications.ScreenChanged.</summary>
    public class OrderScreen : IScreenWithOrder
    {
        public OrderScreen(IOrder order) => Order = order;
        public IOrder Order { get; }
    }

    public class OrderPayScreen : OrderScreen, IOrderPayScreen
    {
        public OrderPayScreen(IOrder order) : base(order) { }
    }
}
