// Stand-in for the host program's SDK: payment types and payment items, written from the plug-in's calls.
using System;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsProcessedExternally { get; }
        IPaymentItemAdditionalData AdditionalData { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    /// <summary>Data the plug-in keeps with an external payment item.</summary>
    public class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    /// <summary>Organization details printed for an external payment.</summary>
    public interface IOrganizationDetailsInfo
    {
    }

    /// <summary>Context of a call to a payment processor.</summary>
    public interface IPaymentDataContext
    {
    }
}
