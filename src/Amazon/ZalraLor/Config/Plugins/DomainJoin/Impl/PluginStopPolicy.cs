/*
 * Pairs two signals for one plugin run: a cancellation token that the stopping side trips to ask
 * the plugin to stop, and a manual-reset event that the plugin side sets through Set when it has
 * finished. RequestStop links them. It cancels the token for any stop type except SoftStop, then
 * polls the completion event until the chosen timeout runs out. The plugin side can wait on the
 * token with BlockUntilRequestedToStop or poll ThrowIfCancellationRequested, and Reset makes the
 * event reusable for another run.
 */
using System;
using System.Threading;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl
{
    /// <summary>
    /// Controls cancellation of an operation that is part of a plugin            
    /// </summary>
    public class PluginStopPolicy : IStopPolicy, IDisposable
    {
        /// <summary>
        /// Manual-reset, so once Set is called every current and later wait returns at once until
        /// Reset is called.
        /// </summary>
        private readonly ManualResetEvent isComplete;
        private readonly ILogger log;
        /// <summary>
        /// When passed in, the source is shared with the caller, yet Dispose still disposes it.
        /// </summary>
        private volatile CancellationTokenSource cancellationTokenSource;
        private CancellationToken cancellationToken;

        public PluginStopPolicy(ILogger log)
        {
            this.log = log;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.cancellationToken = cancellationTokenSource.Token;
            this.isComplete = new ManualResetEvent(false);
        }

        public PluginStopPolicy(ILogger log, CancellationTokenSource cancellationTokenSource)
        {
            this.cancellationTokenSource = cancellationTokenSource;
            this.log = log;
            this.cancellationToken = cancellationTokenSource.Token;
            this.isComplete = new ManualResetEvent(false);
        }
        /// <summary>
        /// Block until the plugin is complete or until the timeout elapses.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns>If timed out, true, else false</returns>
        public bool BlockUntilComplete(string pluginName, TimeSpan timeout)
        {
            const int shortWaitTimeoutInSeconds = 10;
            var overalTimeLeft = timeout;
            var noTimeoutCaused = false;
            var waitTime = TimeSpan.FromSeconds(shortWaitTimeoutInSeconds);
            // Ten seconds are taken off before the first wait, so the limit arrives one slice
            // early. With a 30 s timeout the time left goes 20, 10, 0, and the method gives up
            // after two failed 10 s waits, that is 20 s. A timeout of zero or less still waits one
            // full slice.
            overalTimeLeft = overalTimeLeft - waitTime;
            while (!isComplete.WaitOne(waitTime, false))
            {
                overalTimeLeft = overalTimeLeft - waitTime;
                if (overalTimeLeft.TotalSeconds <= 0)
                {
                    log.WarnFormat("waited too long for {0} to complete. Exiting.", pluginName);
                    noTimeoutCaused = true;
                    break;
                }
                log.DebugFormat("waiting for plugin {0} to complete. Will wait another {1} [d.]hh:mm:ss units.", pluginName, overalTimeLeft);
            }
            return noTimeoutCaused;
        }

        public bool BlockUntilRequestedToStop(string pluginName, TimeSpan timeout)
        {
            log.DebugFormat("waiting for plugin {0} until it is requested to stop.", pluginName);
            // True if cancellation was requested within the timeout, false if the timeout elapsed
            // first.
            return cancellationToken.WaitHandle.WaitOne(timeout, false);
        }
        public bool BlockUntilRequestedToStop(string pluginName)
        {
            log.DebugFormat("waiting for plugin {0} until it is requested to stop.", pluginName);
            return cancellationToken.WaitHandle.WaitOne(Timeout.Infinite, false);
        }

        public void Cancel()
        {
            cancellationTokenSource.Cancel();
        }

        public bool Reset()
        {
            return this.isComplete.Reset();
        }
        public bool Set()
        {
            return this.isComplete.Set();
        }

        public void ThrowIfCancellationRequested()
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        

        public CancellationToken Token
        {
            get { return cancellationToken; }
        }

        public void RequestStop(string pluginName, StopType stopType, TimeSpan softTimeOut, TimeSpan hardTimeout)
        {
            var timeoutToStopBy = softTimeOut;
            log.InfoFormat("{0} requested, blocking until plugin completes.", stopType);
            // Every stop type except SoftStop (None, HardStop and Cancel) cancels the token first
            // and waits with the hard timeout; a soft stop only waits for the plugin to finish on
            // its own.
            if (stopType != StopType.SoftStop)
            {
                timeoutToStopBy = hardTimeout;
                Cancel();
            }
            BlockUntilComplete(pluginName, timeoutToStopBy);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Called with false, nothing is released; only the explicit Dispose path disposes the
            // token source and closes the event.
            if (disposing)
            {
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Dispose();
                }

                if (isComplete != null)
                {
                    isComplete.Close();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
