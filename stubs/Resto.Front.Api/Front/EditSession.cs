// Stand-in for the host program's SDK: the in-memory front's edit sessions, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.JournalEvents;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.StandIn
{
    /// <summary>
    /// Collects changes; SubmitChanges applies them in order, each to the working copy of its order.
    /// New orders, items and components are made at once and are their own stubs; an item or modifier
    /// is found in the working copy by its id.
    /// </summary>
    public class EditSession : IEditSession
    {
        internal readonly List<Action<Func<IOrderStub, Order>>> Changes = new List<Action<Func<IOrderStub, Order>>>();
        internal readonly List<(string, Severity, string)> Journal = new List<(string, Severity, string)>();

        private void On(IOrderStub order, Action<Order> change) => Changes.Add(work => change(work(order)));

        private static CookingItem Item(Order order, IOrderCookingItemStub item) => order.items.First(i => i.Id == ((CookingItem)item).Id);

        private static List<ModifierItem> ModifiersWith(Order order, IOrderCookingItemStub item, IOrderModifierItem modifier) =>
            Item(order, item).ModifierLists.First(list => list.Any(m => m.Id == modifier.Id));

        private T New<T>(T order) where T : Order
        {
            On(order, _ => { });
            return order;
        }

        private T Add<T>(IOrderStub order, T item) where T : CookingItem
        {
            On(order, o => o.items.Add(item));
            return item;
        }

        private static ModifierItem Modifier(int amount, IProduct product, IProductGroup productGroup, decimal? price) =>
            new ModifierItem { Amount = amount, Product = product, ProductGroup = productGroup, Price = price ?? product.Price };

        public IOrderStub CreateOrder(List<ITable> tables, bool isFastFoodOrder, bool isBanquetOrder, IUser waiter) =>
            New(new Order { tables = tables?.ToList() ?? new List<ITable>(), IsFastFoodOrder = isFastFoodOrder, IsBanquetOrder = isBanquetOrder, Waiter = waiter });

        public IDeliveryOrderStub CreateDeliveryOrder(int? number, DateTime orderDate, string phone, string address, DateTime expectedDeliverTime, IOrderType orderType, IClient client, IUser waiter) =>
            New(new DeliveryOrder
            {
                Number = number ?? 0, Phone = phone, Address = address, ExpectedDeliverTime = expectedDeliverTime, OrderType = orderType, Waiter = waiter,
                customerIds = client == null ? new List<Guid>() : new List<Guid> { ((Client)client).Id }
            });

        public void ChangeOrderExternalNumber(string externalNumber, IOrderStub order) => On(order, o => o.ExternalNumber = externalNumber);

        public void ChangeOrderOriginName(string originName, IOrderStub order) => On(order, o => o.OriginName = originName);

        public void ChangeOrderComment(string comment, IOrderStub order) => On(order, o => o.Comment = comment);

        public void ChangeDeliveryComment(string comment, IDeliveryOrderStub order) => On(order, o => ((DeliveryOrder)o).DeliveryComment = comment);

        public void ChangeOrderWaiter(IOrderStub order, IUser waiter) => On(order, o => o.Waiter = waiter);

        public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var guest = new Guest { Name = name };
            On(order, o => o.guests.Add(guest));
            return guest;
        }

        public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course, decimal? price) =>
            AddOrderProductItem(Guid.NewGuid(), amount, product, order, guest, size, course, price);

        /// <summary>
        /// The course argument is ignored in this stub, unlike the host SDK, which records it as
        /// the item's course.
        /// </summary>
        public IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course, decimal? price) =>
            Add(order, new ProductItem { Id = id, Amount = amount, Product = product, Guest = guest, Size = size, Price = price ?? ((Product)product).PriceOf(size) });

        public IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course) =>
            AddOrderCompoundItem(Guid.NewGuid(), product, order, guest, size, course);

        public IOrderCompoundItemStub AddOrderCompoundItem(Guid id, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course) =>
            Add(order, new CompoundItem { Id = id, Template = product.Template, Guest = guest, Size = size });

        public IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price) =>
            AddComponent(product, order, compoundItem, price, true);

        public IOrderCompoundItemComponentStub AddSecondaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price) =>
            AddComponent(product, order, compoundItem, price, false);

        private Component AddComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price, bool primary)
        {
            var component = new Component { Product = product, Price = price ?? ((Product)product).PriceOf(((CompoundItem)compoundItem).Size) };
            On(order, o =>
            {
                var compound = (CompoundItem)Item(o, compoundItem);
                component.parent = compound;
                if (primary)
                    compound.primary = component;
                else
                    compound.secondary = component;
            });
            return component;
        }

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderCookingItemStub item, decimal? price = null)
        {
            var modifier = Modifier(amount, product, productGroup, price);
            On(order, o => Item(o, item).ModifierLists.First().Add(modifier));
        }

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderCompoundItemComponentStub component, decimal? price = null)
        {
            var modifier = Modifier(amount, product, productGroup, price);
            On(order, o => o.items.OfType<CompoundItem>().SelectMany(c => c.Components).First(c => c.Id == ((Component)component).Id).modifiers.Add(modifier));
        }

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order) => On(order, o => Item(o, item).Amount = amount);

        public void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item) => On(order, o => Item(o, item).Comment = new ItemComment { Comment = comment });

        public void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCookingItemStub item, IOrderModifierItem modifier) =>
            On(order, o => ModifiersWith(o, item, modifier).First(m => m.Id == modifier.Id).Amount = amount);

        public void DeleteOrderItem(IOrderStub order, IOrderRootItem item) => On(order, o => o.items.RemoveAll(i => i.Id == item.Id));

        public void DeleteOrderModifierItem(IOrderStub order, IOrderCookingItemStub item, IOrderModifierItem modifier) =>
            On(order, o => ModifiersWith(o, item, modifier).RemoveAll(m => m.Id == modifier.Id));

        public void CreateJournalEvent(string source, Severity severity, string message) => Journal.Add((source, severity, message));
    }
}
