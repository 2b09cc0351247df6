/*
 * Runs an action repeatedly on a background task, waiting CheckInterval milliseconds between runs,
 * until cancellation is requested. The running flag, set and cleared with Interlocked, lets only
 * one loop exist at a time. The token source is created on demand by StartPeriodicWork. The
 * continuation after the loop disposes the source and clears the flag, so a stopped worker can be
 * started again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public class PeriodicWorker : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PeriodicWorker));
        /// <summary>
        /// 0 or 1; stays 1 from a successful start until the continuation after the loop has run.
        /// </summary>
        private int running;
        private string actionName;
        private Action action;
        private CancellationTokenSource tokenSource;
        private CancellationToken token;
        private readonly object tokenSourceSync = new object();

        public bool IsRunning => running > 0;
        public int CheckInterval { get; private set; }

        /// <summary>
        /// The initializer is always overwritten by the constructor, whose default is false; when
        /// true, the first run waits one full interval.
        /// </summary>
        private bool waitIntervalBeforeInvoke = true;

        public PeriodicWorker(Action action, int checkInterval, bool waitIntervalBeforeInvoke = false, bool runNow = true)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            actionName = action.Method.Name;
            _logger.SignedInfo($"Action {actionName}, interval {checkInterval} ms., waitIntervalBeforeInvoke {waitIntervalBeforeInvoke}, runNow {runNow}");
            tokenSource = new CancellationTokenSource();
            this.action = action;
            this.CheckInterval = checkInterval;
            this.waitIntervalBeforeInvoke = waitIntervalBeforeInvoke;
            if (runNow)
            {
                StartPeriodicWork();
            }

        }

        public void StartPeriodicWork()
        {
            // Only the caller that switches the flag from 0 to 1 starts a loop; later calls return
            // until the previous loop's continuation resets it.
            if (Interlocked.CompareExchange(ref running, 1, 0) > 0)
            {
                _logger.SignedInfo($"Action: {actionName} already started!");
                return;
            }
            _logger.SignedInfo($"Action: {actionName}, interval {CheckInterval} ms.");
            if (tokenSource == null)
            {
                tokenSource = new CancellationTokenSource();
            }
            token = tokenSource.Token;
            Task.Run(async () =>
            {
                try
                {
                    if (!waitIntervalBeforeInvoke)
                        action.Invoke();
                }
                catch (Exception ex)
                {
                    _logger.SignedWarn($"Action: {actionName} exception", ex);
                }
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // CheckInterval is read anew on each pass, so ChangeInterval takes effect
                        // after the current wait. Cancellation throws here and ends the loop.
                        await Task.Delay(CheckInterval, token);
                    }
                    catch (Exception)
                    {
                        _logger.SignedInfo($"Action: {actionName} cancel requested");
                        break;
                    }
                    try
                    {
                        // The action runs inline, so runs never overlap and the period is the
                        // interval plus the run time; a failing run is logged and the loop
                        // continues.
                        action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        _logger.SignedWarn($"Action: {actionName} exception", ex);
                    }
                }
            }, token).ContinueWith(x =>
            {
                // Runs when the loop ends, and also if the task was cancelled before it started;
                // only then does IsRunning turn false. The lock keeps a stop from cancelling the
                // source between its disposal and the clearing of the field.
                lock (tokenSourceSync)
                {
                    tokenSource?.Dispose();
                    _logger.SignedInfo($"Action: {actionName} completed");
                    tokenSource = null;
                }
                Interlocked.CompareExchange(ref running, 0, 1);
            });
        }

        public void ChangeInterval(int interval)
        {
            _logger.SignedInfo($"Action: {actionName}. Interval {interval} ms.");
            CheckInterval = interval;
        }

        /// <summary>
        /// Only requests cancellation; IsRunning stays true until the continuation runs, so an
        /// immediate restart can hit the "already started" path.
        /// </summary>
        public void StopPeriodicWork()
        {
            _logger.SignedInfo($"Action: {actionName}");
            lock (tokenSourceSync)
                tokenSource?.Cancel();
        }

        public void Dispose()
        {
            _logger.SignedInfo($"Action: {actionName}");
            StopPeriodicWork();
        }
    }
}
