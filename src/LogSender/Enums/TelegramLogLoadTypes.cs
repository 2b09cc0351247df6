namespace Resto.Front.Api.ZenbeNo.LogSender.Enums
{
    /// <summary>
    /// Тип отправки логов в телеграм: один архив или отдельные файлы
    /// </summary>
    public enum TelegramLogLoadTypes
    {
        Zip,
        FileList
    }
}
