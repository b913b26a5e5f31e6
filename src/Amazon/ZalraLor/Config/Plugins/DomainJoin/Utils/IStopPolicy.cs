using System;
using System.Threading;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{

    /// <summary>
    /// RequestStop treats every value other than SoftStop as a hard stop.
    /// </summary>
    public enum StopType
    {
        None, SoftStop, HardStop, Cancel
    }

    public enum ResultStatus
    {
        Unknown, NotStarted, InProgress, Passed, PassedAndReboot, Failed, Cancelled, TimedOut
    }

    /// <summary>
    /// Controls cancellation of an operation that is part of a plugin            
    /// </summary>
    public interface IStopPolicy
    {
        /// <summary>
        /// Block until the plugin is complete or until the timeout elapses.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns>If timed out, true, else false</returns>
        bool BlockUntilComplete(string pluginName, TimeSpan timeout);

        /// <summary>
        /// Returns true if a stop was requested before the timeout passed.
        /// </summary>
        bool BlockUntilRequestedToStop(string pluginName, TimeSpan timeout);

        bool BlockUntilRequestedToStop(string pluginName);


        /// <summary>
        /// Cancel plugin execution.
        /// </summary>
        void Cancel();


        /// <summary>
        /// Reset and Set clear and signal the completion state that BlockUntilComplete waits on.
        /// </summary>
        bool Reset();

        /// <summary>
        /// Request plugin execution to stop.
        /// </summary>
        void RequestStop(string pluginName, StopType stopType, TimeSpan softTimeOut, TimeSpan hardTimeout);

        bool Set();
        void ThrowIfCancellationRequested();

        CancellationToken Token { get; }

        void Dispose();
    }
}
