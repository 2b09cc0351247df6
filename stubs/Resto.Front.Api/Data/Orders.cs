// Stand-in for the host program's SDK: orders and their items, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum PaymentStatus { Valid, Approved }

    public enum OrderItemCourse { AllSamePriority }

    public enum OrderServiceTypes { DeliveryByClient }

    public interface IOrder : IOrderStub, IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReserve Reserve { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        bool IsBanquetOrder { get; }
        bool IsFastFoodOrder { get; }
        string ExternalNumber { get; }
        string Comment { get; }
        IOrderType OrderType { get; }
    }

    public interface IDeliveryOrder : IOrder, IDeliveryOrderStub
    {
        DateTime? CancelTime { get; }
        IDeliveryCancelCause CancelCause { get; }
    }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrderGuestItem : IOrderGuestItemStub
    {
    }

    public interface IDiscountItem
    {
        IDiscount Discount { get; }
        decimal DiscountSum { get; }
    }

    public interface IDiscount
    {
        IDiscountType DiscountType { get; }
    }

    public interface IDiscountType
    {
        string Name { get; }
    }

    /// <summary>A top-level item of an order: a product, a compound or another kind.</summary>
    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem, IOrderCookingItemStub
    {
        decimal Amount { get; }
        IProductSize Size { get; }
        IOrderItemComment Comment { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem, IOrderProductItemStub
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem, IOrderCompoundItemStub
    {
        ICompoundItemTemplate Template { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderCompoundItemComponentStub
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        int Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
        bool Deleted { get; }
    }
}
