using System;

namespace Resto.Front.Api.ZenbeNo.LogSender.Enums
{
    /// <summary>
    /// Виды запрашиваемых логов; значения можно комбинировать
    /// </summary>
    [Flags]
    public enum LogRequestTypes
    {
        None = 0,
        Plugin = 1,
        CashServer = 2,
        Api = 4,
        Error = 8
    }
}
