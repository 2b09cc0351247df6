namespace Resto.Front.Api.ZenbeNo.RemoteCommands.Enums
{
    /// <summary>
    /// Результат выполнения удалённой команды
    /// </summary>
    public enum RemoteCommandResult
    {
        Success,
        Failed,
        Delayed
    }
}
