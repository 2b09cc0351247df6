using System;
using System.Collections.Generic;
using Resto.Front.Api.ZenbeNo.LogSender.Enums;

namespace Resto.Front.Api.ZenbeNo.LogSender.Models
{
    /// <summary>
    /// Данные входного параметра для функционала загрузки файлов логов
    /// </summary>
    public class GetLogFilesFromPluginRequestData
    {
        /// <summary>
        /// Конструктор создания данных входных параметров
        /// </summary>
        /// <param name="date">Дата для которой идет выгрузка логов</param>
        /// <param name="logTypes">Устанавливает форму загружаемого журнала</param>
        /// <param name="logNames">Список логов, которые нужно отправить</param>
        /// <param name="serviceOptions">Настройка для типа загрузки журнала через сервис</param>
        /// <param name="telegramOptions">Настройка для типа загрузки журнала через телеграм канал</param>
        public GetLogFilesFromPluginRequestData(DateTime date, LogRequestTypes logTypes, List<string> logNames, GetLogFileFromPluginServiceOptions serviceOptions, GetLogFileFromPluginTelegramOptions telegramOptions)
        {
            // Stores the request as given; telegramOptions may be null, in which case the Telegram
            // sender uses the Zip mode.
            this.date = date;
            this.logTypes = logTypes;
            // logNames is kept by reference, so later changes to the list by the caller are
            // visible here.
            this.logNames = logNames;
            this.serviceOptions = serviceOptions;
            this.telegramOptions = telegramOptions;
        }

        /// <summary>
        /// Дата для которой идет выгрузка логов
        /// </summary>
        public DateTime date { get; private set; }

        /// <summary>
        /// Устанавливает форму загружаемого журнала
        /// </summary>
        public LogRequestTypes logTypes { get; private set; }

        /// <summary>
        /// Список логов, которые нужно отправить
        /// </summary>
        public List<string> logNames { get; private set; }

        /// <summary>
        /// Настройка для типа загрузки журнала через сервис
        /// </summary>
        public GetLogFileFromPluginServiceOptions serviceOptions { get; private set; }

        /// <summary>
        /// Настройка для типа загрузки журнала через телеграм канал
        /// </summary>
        public GetLogFileFromPluginTelegramOptions telegramOptions { get; private set; }
    }
}
