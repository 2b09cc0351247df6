using Resto.Front.Api.ZenbeNo.LogSender.Enums;

namespace Resto.Front.Api.ZenbeNo.LogSender.Models
{
    /// <summary>
    /// Конфигурация отправки логов плагина через телеграм-канал
    /// </summary>
    public class GetLogFileFromPluginTelegramOptions
    {
        /// <summary>
        /// Конструктор параметров для настройки загрузки через телеграм
        /// </summary>
        /// <param name="loadType">Тип отправки логов в телеграм</param>
        public GetLogFileFromPluginTelegramOptions(TelegramLogLoadTypes loadType)
        {
            // Selects between one Zip archive and separate files in batches of ten.
            this.loadType = loadType;
        }

        /// <summary>
        /// Тип отправки логов в телеграм
        /// </summary>
        public TelegramLogLoadTypes loadType { get; private set; }
    }
}
