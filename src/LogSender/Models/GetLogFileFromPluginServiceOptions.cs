namespace Resto.Front.Api.ZenbeNo.LogSender.Models
{
    /// <summary>
    /// Конфигурация отправки логов плагина через унифицированные методы
    /// </summary>
    public class GetLogFileFromPluginServiceOptions
    {
        /// <summary>
        /// Конструктор параметров для настройки загрузки через унифицированные методы
        /// </summary>
        /// <param name="url">Адрес для загрузки данных</param>
        public GetLogFileFromPluginServiceOptions(string url)
        {
            // The address is stored as given, without a null or format check.
            this.url = url;
        }

        /// <summary>
        /// Адрес для загрузки данных
        /// </summary>
        public string url { get; private set; }
    }
}
