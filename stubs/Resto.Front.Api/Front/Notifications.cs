// Stand-in for the host program's SDK: the in-memory front's notifications as Rx subjects, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    /// <summary>
    /// The front raises OrderChanged, StopListProductsRemainingAmountsChanged and the cafe session ones;
    /// a caller raises the others with OnNext (BillChequePrinting with Raise).
    /// </summary>
    public class Notifications : INotificationService
    {
        public readonly Subject<EntityChangedEventArgs<IOrder>> OrderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        public readonly Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();
        public readonly Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        public readonly Subject<VoidValue> StopListProductsRemainingAmountsChanged = new Subject<VoidValue>();
        public readonly Subject<IScreen> ScreenChanged = new Subject<IScreen>();
        public readonly Subject<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public readonly Subject<EntityChangedEventArgs<ICompoundItemTemplate>> CompoundItemTemplateChanged = new Subject<EntityChangedEventArgs<ICompoundItemTemplate>>();
        public readonly Subject<EntityChangedEventArgs<IPriceCategory>> PriceCategoryChanged = new Subject<EntityChangedEventArgs<IPriceCategory>>();
        public readonly Subject<EntityChangedEventArgs<IProductGroup>> ProductGroupChanged = new Subject<EntityChangedEventArgs<IProductGroup>>();
        public readonly Subject<IProduct> ProductChanged = new Subject<IProduct>();
        public readonly BillChequePrintingNotification BillChequePrinting = new BillChequePrintingNotification();

        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionOpening => CafeSessionOpening;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionClosing => CafeSessionClosing;
        IObservable<VoidValue> INotificationService.StopListProductsRemainingAmountsChanged => StopListProductsRemainingAmountsChanged;
        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;
        IObservable<EntityChangedEventArgs<ICompoundItemTemplate>> INotificationService.CompoundItemTemplateChanged => CompoundItemTemplateChanged;
        IObservable<EntityChangedEventArgs<IPriceCategory>> INotificationService.PriceCategoryChanged => PriceCategoryChanged;
        IObservable<EntityChangedEventArgs<IProductGroup>> INotificationService.ProductGroupChanged => ProductGroupChanged;
        IObservable<IProduct> INotificationService.ProductChanged => ProductChanged;
        IBillChequePrintingNotification INotificationService.BillChequePrinting => BillChequePrinting;
    }

    public class BillChequePrintingNotification : IBillChequePrintingNotification
    {
        private readonly List<Func<Guid, BillCheque>> handlers = new List<Func<Guid, BillCheque>>();

        public IDisposable Subscribe(Func<Guid, BillCheque> handler)
        {
            lock (handlers)
                handlers.Add(handler);
            return Disposable.Create(() => { lock (handlers) handlers.Remove(handler); });
        }

        /// <summary>Raised as the bill cheque of the order is printed: what the subscribers add to it.</summary>
        public List<BillCheque> Raise(Guid orderId)
        {
            lock (handlers)
                return handlers.ToList().Select(h => h(orderId)).Where(c => c != null).ToList();
        }
    }
}
