namespace Resto.Front.Api.ZenbeNo.Setting
{
    /// <summary>
    /// Current HTTP address of the payment service; read on every call, so a change applies at once.
    /// </summary>
    public interface IPaymentServiceAddressProvider
    {
        string Server { get; }
    }
}
