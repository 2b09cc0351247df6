/*
 * Gathers the reply error codes in one place so all senders share one spelling. Because each value
 * comes from nameof, renaming a constant also changes the text sent, and any receiver matching on
 * that text would see the change.
 */
namespace Resto.Front.Api.ZenbeNo.WebSocket;

/// <summary>
/// Error codes sent in a reply's errorCode; each equals its name.
/// </summary>
public static class ErrorCode
{
    public const string INVALID_INPUT = nameof(INVALID_INPUT);
    public const string INTERNAL_ERROR = nameof(INTERNAL_ERROR);
    public const string PAYMENT_TYPE_NOT_SUPPORTED = nameof(PAYMENT_TYPE_NOT_SUPPORTED);
    public const string DISCOUNT_NOT_REGISTERED = nameof(DISCOUNT_NOT_REGISTERED);
    public const string ORDER_NOT_FOUND = nameof(ORDER_NOT_FOUND);
    public const string ORDER_DELETED = nameof(ORDER_DELETED);
    public const string SUM_MISMATCH = nameof(SUM_MISMATCH);
    public const string CLOSED = nameof(CLOSED);
    public const string SUM_IS_GREATER = nameof(SUM_IS_GREATER);
    public const string ORDER_HAS_ANOTHER_PAYMENTS = nameof(ORDER_HAS_ANOTHER_PAYMENTS);
    public const string ORDER_BLOCKED = nameof(ORDER_BLOCKED);
    public const string PAYMENT_ERROR = nameof(PAYMENT_ERROR);
}
