using System;
using System.Globalization;
using System.Linq;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    /// <summary>
    /// Raises ScheduleMatched once in each minute whose "HH:mm" matches the pattern, where '*'
    /// stands for any digit ("*2:00" matches 02:00, 12:00 and 22:00). Checked at each minute start.
    /// </summary>
    public class WildCardScheduler : IDisposable
    {
        public event EventHandler ScheduleMatched;

        private readonly string _pattern;
        private readonly PeriodicWorker _worker;
        private DateTime _lastMatchedMinute;

        public WildCardScheduler(string pattern)
        {
            _pattern = pattern ?? string.Empty;
            _worker = new PeriodicWorker(Check, MillisecondsToNextMinute(), waitIntervalBeforeInvoke: true, runNow: false);
            _worker.StartPeriodicWork();
        }

        private void Check()
        {
            // The next wait ends just after the next minute starts, so no minute is skipped.
            _worker.ChangeInterval(MillisecondsToNextMinute());

            var now = DateTime.Now;
            var minute = now.Date.AddHours(now.Hour).AddMinutes(now.Minute);
            if (minute == _lastMatchedMinute || !IsMatch(now.ToString("HH:mm", CultureInfo.InvariantCulture)))
                return;

            _lastMatchedMinute = minute;
            ScheduleMatched?.Invoke(this, EventArgs.Empty);
        }

        private bool IsMatch(string time)
        {
            return time.Length == _pattern.Length
                && time.Zip(_pattern, (t, p) => p == '*' ? char.IsDigit(t) : p == t).All(x => x);
        }

        private static int MillisecondsToNextMinute()
        {
            var now = DateTime.Now;
            return 60000 - now.Second * 1000 - now.Millisecond + 100;
        }

        public void Dispose()
        {
            _worker.Dispose();
        }
    }
}
