namespace Resto.Front.Api.ZenbeNo.MenuTransfer.Enums
{
    /// <summary>
    /// Причина передачи меню
    /// </summary>
    public enum MenuTransferReason
    {
        CafeSessionOpened,
        Schedule,
        Event,
        Request
    }
}
