using System;

namespace Resto.Front.Api.ZenbeNo.LogSender.Models
{
    /// <summary>
    /// Данные входного параметра для функционала загрузки текста из файла логов
    /// </summary>
    public class GetLogTextFromPluginRequestData
    {
        /// <summary>
        /// Конструктор создания данных входного параметра
        /// </summary>
        /// <param name="datetime">Дата и время начала загрузки</param>
        /// <param name="logName">Название журнала</param>
        /// <param name="interval">Интервал загрузки</param>
        /// <param name="url">Адрес для загрузки данных</param>
        public GetLogTextFromPluginRequestData(DateTime datetime, string logName, int interval, string url)
        {
            // Values are stored unchecked; interval may be zero or negative.
            this.datetime = datetime;
            this.logName = logName;
            this.interval = interval;
            this.url = url;
        }

        /// <summary>
        /// Start date and time of the requested log text.
        /// </summary>
        public DateTime datetime { get; private set; }

        /// <summary>
        /// Название журнала
        /// </summary>
        public string logName { get; private set; }

        /// <summary>
        /// Интервал загрузки
        /// </summary>
        public int interval { get; private set; }

        /// <summary>
        /// Адрес для загрузки данных
        /// </summary>
        public string url { get; private set; }
    }
}
