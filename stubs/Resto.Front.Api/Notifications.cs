// Stand-in for the host program's SDK: the front's notifications, written from the plug-in's calls.
using System;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Events the front raises; the plug-in subscribes with Rx.</summary>
    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        IObservable<VoidValue> StopListProductsRemainingAmountsChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<EntityChangedEventArgs<ICompoundItemTemplate>> CompoundItemTemplateChanged { get; }
        IObservable<EntityChangedEventArgs<IPriceCategory>> PriceCategoryChanged { get; }
        IObservable<EntityChangedEventArgs<IProductGroup>> ProductGroupChanged { get; }
        IObservable<IProduct> ProductChanged { get; }
        /// <summary>A handler that returns what to add to the bill cheque of an order (null for nothing).</summary>
        IBillChequePrintingNotification BillChequePrinting { get; }
    }

    public interface IBillChequePrintingNotification
    {
        IDisposable Subscribe(Func<Guid, BillCheque> handler);
    }
}
