// Stand-in for the host program's SDK: edit sessions and the stubs of entities they create, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.JournalEvents;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    /// <summary>Collects changes; IOperationService.SubmitChanges applies them together.</summary>
    public interface IEditSession
    {
        IOrderStub CreateOrder(List<ITable> tables, bool isFastFoodOrder, bool isBanquetOrder, IUser waiter);
        IDeliveryOrderStub CreateDeliveryOrder(int? number, DateTime orderDate, string phone, string address, DateTime expectedDeliverTime, IOrderType orderType, IClient client, IUser waiter);
        void ChangeOrderExternalNumber(string externalNumber, IOrderStub order);
        void ChangeOrderOriginName(string originName, IOrderStub order);
        void ChangeOrderComment(string comment, IOrderStub order);
        void ChangeDeliveryComment(string comment, IDeliveryOrderStub order);
        void ChangeOrderWaiter(IOrderStub order, IUser waiter);
        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course, decimal? price);
        IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course, decimal? price);
        IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course);
        IOrderCompoundItemStub AddOrderCompoundItem(Guid id, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course);
        IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price);
        IOrderCompoundItemComponentStub AddSecondaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price);
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderCookingItemStub item, decimal? price = null);
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderCompoundItemComponentStub component, decimal? price = null);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order);
        void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item);
        void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCookingItemStub item, IOrderModifierItem modifier);
        void DeleteOrderItem(IOrderStub order, IOrderRootItem item);
        void DeleteOrderModifierItem(IOrderStub order, IOrderCookingItemStub item, IOrderModifierItem modifier);
        void CreateJournalEvent(string source, Severity severity, string message);
    }

    /// <summary>What SubmitChanges returns: the entities created from the session's stubs.</summary>
    public interface ISubmittedEntities
    {
        IOrder GetOrder(IOrderStub stub);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An order, submitted or still in an edit session.</summary>
    public interface IOrderStub
    {
    }

    public interface IDeliveryOrderStub : IOrderStub
    {
    }

    public interface IOrderGuestItemStub
    {
    }

    /// <summary>A product or compound item, submitted or still in an edit session.</summary>
    public interface IOrderCookingItemStub
    {
    }

    public interface IOrderProductItemStub : IOrderCookingItemStub
    {
    }

    public interface IOrderCompoundItemStub : IOrderCookingItemStub
    {
    }

    public interface IOrderCompoundItemComponentStub
    {
    }
}
