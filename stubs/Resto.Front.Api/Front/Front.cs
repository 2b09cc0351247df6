// Stand-in for the host program's SDK: a plain in-memory front behind PluginContext, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.JournalEvents;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    /// <summary>
    /// The state of a front: the seed (Seed.cs), orders, holds, cafe sessions, stop list, and what the
    /// plug-in registered or showed. Both terminals of the group run in one process:
    /// <code>
    /// var front = StandInFront.Seed();
    /// front.Use(front.SecondTerminal);  // PluginContext as on the second terminal: create its parts
    /// front.Use(front.MainTerminal);    // then as on the main terminal
    /// </code>
    /// CallExternalOperation to a terminal runs, in-process and on the caller's thread, the handler that
    /// terminal registered while it was in use; PluginContext stays that of the caller.
    /// </summary>
    public partial class StandInFront
    {
        private readonly object sync = new object();
        private readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();
        /// <summary>Orders held by a continuous operation's session until its action returns.</summary>
        private readonly Dictionary<Guid, OperationService> holds = new Dictionary<Guid, OperationService>();
        private readonly Dictionary<(Guid, Guid?), (IProduct Product, IProductSize Size, decimal Amount)> stopList =
            new Dictionary<(Guid, Guid?), (IProduct, IProductSize, decimal)>();
        private int lastNumber;

        public Restaurant Restaurant;
        public TerminalsGroup Group;
        public Terminal MainTerminal, SecondTerminal;
        public List<RestaurantSection> Sections;
        public List<User> Users;
        public User CurrentUser;
        public HierarchicalMenu Menu;
        /// <summary>Every product, modifiers included.</summary>
        public List<Product> Products;
        public List<OrderType> OrderTypes;
        public List<DeliveryCancelCause> CancelCauses;
        public List<PaymentType> PaymentTypes;
        public readonly List<Client> Clients = new List<Client>();
        public readonly List<CafeSession> CafeSessions = new List<CafeSession>();

        public readonly Notifications Notifications = new Notifications();
        public readonly ViewManager ViewManager = new ViewManager();
        public readonly ReceiptPrinter Printer = new ReceiptPrinter();
        public readonly Log Log = new Log();
        public readonly Integration Integration;
        public readonly List<string> NotificationMessages = new List<string>();
        public readonly List<string> ErrorMessages = new List<string>();
        public readonly List<(string Source, Severity Severity, string Message)> Journal = new List<(string, Severity, string)>();
        public readonly List<(Terminal Terminal, string Caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> Callback)> Buttons =
            new List<(Terminal, string, Action<(IViewManager, IReceiptPrinter)>)>();
        internal readonly List<(Guid Terminal, string Service, string Operation, Delegate Handler)> ExternalOperations =
            new List<(Guid, string, string, Delegate)>();

        /// <summary>The last screen raised on Notifications.ScreenChanged; TryEditCurrentOrder edits its order.</summary>
        public IScreen CurrentScreen { get; private set; }

        public StandInFront(string integrationRoot = null)
        {
            Integration = new Integration(integrationRoot);
            Notifications.ScreenChanged.Subscribe(screen => CurrentScreen = screen);
        }

        /// <summary>Sets PluginContext up as on the given terminal of the group.</summary>
        public OperationService Use(Terminal terminal)
        {
            var operations = new OperationService(this, terminal);
            PluginContext.Setup(operations, Notifications, Log, Integration);
            return operations;
        }

        public void OpenCafeSession()
        {
            lock (sync)
                CafeSessions.Add(new CafeSession { Number = CafeSessions.Count + 1, OpenTime = DateTime.Now });
            Notifications.CafeSessionOpening.OnNext((Printer, ViewManager));
        }

        public void CloseCafeSession()
        {
            Notifications.CafeSessionClosing.OnNext((Printer, ViewManager));
            lock (sync)
                CafeSessions.Last().CloseTime = DateTime.Now;
        }

        /// <summary>Puts a product (size) on the stop list with the amount left, or takes it off with null.</summary>
        public void SetStopListAmount(IProduct product, IProductSize size, decimal? amount)
        {
            lock (sync)
            {
                if (amount == null)
                    stopList.Remove((product.Id, size?.Id));
                else
                    stopList[(product.Id, size?.Id)] = (product, size, amount.Value);
            }
            Notifications.StopListProductsRemainingAmountsChanged.OnNext(new VoidValue());
        }

        internal Dictionary<ProductAndSize, decimal> StopList()
        {
            lock (sync)
                return stopList.Values.ToDictionary(e => new ProductAndSize(e.Product, e.Size), e => e.Amount);
        }

        internal bool IsStopped(IProduct product, IProductSize size)
        {
            lock (sync)
                return stopList.TryGetValue((product.Id, size?.Id), out var entry) && entry.Amount <= 0;
        }

        internal List<Order> Orders()
        {
            lock (sync)
                return orders.Values.ToList();
        }

        internal Order Order(Guid id)
        {
            lock (sync)
                return orders.TryGetValue(id, out var order) ? order : null;
        }

        internal T Locked<T>(Func<T> read)
        {
            lock (sync)
                return read();
        }

        internal IDisposable Add<T>(List<T> list, T item)
        {
            lock (sync)
                list.Add(item);
            return Disposable.Create(() => { lock (sync) list.Remove(item); });
        }

        /// <summary>
        /// Applies the session's changes to copies of the orders they touch, then stores the copies and
        /// raises OrderChanged for each. An order held by another session is refused whole.
        /// </summary>
        internal ISubmittedEntities Submit(OperationService by, EditSession session)
        {
            var work = new Dictionary<Guid, Order>();
            var changes = new List<EntityChangedEventArgs<IOrder>>();
            lock (sync)
            {
                Order Work(IOrderStub stub)
                {
                    var id = ((Order)stub).Id;
                    if (work.TryGetValue(id, out var order))
                        return order;
                    if (holds.TryGetValue(id, out var holder) && holder != by)
                        throw new EntityAlreadyInUseException($"Order {id} is in use by another session");
                    return work[id] = (Order)(orders.TryGetValue(id, out var stored) ? stored : (Order)stub).Copy();
                }

                foreach (var change in session.Changes)
                    change(Work);
                foreach (var order in work.Values)
                {
                    var isNew = !orders.ContainsKey(order.Id);
                    if (isNew)
                    {
                        order.Number = order.Number == 0 ? ++lastNumber : order.Number;
                        order.OpenTime = DateTime.Now;
                    }
                    orders[order.Id] = order;
                    if (by.Holding)
                        holds[order.Id] = by;
                    changes.Add(new EntityChangedEventArgs<IOrder>(order,
                        isNew ? EntityEventType.Created : order.Status == OrderStatus.Deleted ? EntityEventType.Removed : EntityEventType.Updated));
                }
                Journal.AddRange(session.Journal);
            }
            foreach (var change in changes)
                Notifications.OrderChanged.OnNext(change);
            return new Submitted(this);
        }

        /// <summary>One change of one order, submitted at once.</summary>
        internal Order Edit(OperationService by, IOrderStub order, Action<Order> change)
        {
            var session = new EditSession();
            session.Changes.Add(work => change(work(order)));
            return (Order)Submit(by, session).GetOrder(order);
        }

        /// <summary>The continuous operation's action has returned: its session holds nothing more.</summary>
        internal void Release(OperationService session)
        {
            lock (sync)
            {
                session.Holding = false;
                foreach (var id in holds.Where(h => h.Value == session).Select(h => h.Key).ToList())
                    holds.Remove(id);
            }
        }

        private class Submitted : ISubmittedEntities
        {
            private readonly StandInFront front;
            public Submitted(StandInFront front) => this.front = front;
            public IOrder GetOrder(IOrderStub stub) => front.Order(((Order)stub).Id);
        }
    }
}
