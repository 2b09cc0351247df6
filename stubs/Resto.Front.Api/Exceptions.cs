// Stand-in for the host program's SDK: exceptions of the front's operations, written from the plug-in's calls.
using System;

namespace Resto.Front.Api.Exceptions
{
    /// <summary>An entity (such as an order) is held by another session.</summary>
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    /// <summary>The change would break a rule of the front.</summary>
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    /// <summary>A payment processor's refusal; the front shows the message.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
        public string Details { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>The user cancelled the payment.</summary>
    public class PaymentActionCancelledException : Exception
    {
    }
}
