using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.ZenbeNo.LogSender.Helpers
{
    internal static class LogTextLineParser
    {
        // Пример исходной строки:
        // 2024-06-10 10:35:51,201 INFO  [GetBonusAccountBalanceRequest (id=5f 7c)] AccountService.GetBonusAccountBalanceRequest: Баланс фиксированных бонусов (RMSPromoService): 0

        public static Regex TimeStampRegex = new Regex(@"\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2},\d{2,3})\]", RegexOptions.Compiled);

        /// <summary>
        /// Returns true and a timestamp only for a bracketed timestamp that parses; otherwise false
        /// with a null timestamp.
        /// </summary>
        public static bool TryGetTimestamp(string text, out DateTime? timestamp)
        {
            timestamp = null;
            try
            {
                // 25 - to ensure that there is enough space for a full match with timestamp and brackets
                if (text.Length < 25)
                    return false;

                Match match = TimeStampRegex.Match(text);

                // The pattern accepts two or three fraction digits, but the fff format needs
                // three, so a two-digit match fails to parse and returns false.
                if (match.Success && match.Groups.Count > 1 && DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss,fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                {
                    timestamp = date;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }
    }
}
