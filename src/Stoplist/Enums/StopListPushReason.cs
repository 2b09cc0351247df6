namespace Resto.Front.Api.ZenbeNo.Stoplist.Enums
{
    /// <summary>
    /// Причина передачи стоплиста
    /// </summary>
    public enum StopListPushReason
    {
        CafeSessionOpened,
        Event,
        Request
    }
}
