/*
 * Declares the logging contract the plugin code writes to. Each of the five levels has four
 * methods: a plain message, a message with an exception, and two format variants, with and without
 * an IFormatProvider. The Ec2Console overloads instead take the level as an argument.
 */
using System;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    /// <summary>
    /// Declared from most to least severe, so Fatal is 0 and Debug is 4.
    /// </summary>
    public enum LoggingLevel
    {
        Fatal, Error, Warn, Info, Debug
    }

    public interface ILogger
    {


        void Debug(string message);
        void Debug(string message, Exception ex);
        void DebugFormat(IFormatProvider provider, string format, params object[] args);

        void DebugFormat(string format, params object[] args);
        /// <summary>
        /// These mirror the four per-level shapes, with the LoggingLevel passed first.
        /// </summary>
        void Ec2Console(LoggingLevel level, string message);

        void Ec2Console(LoggingLevel level, string message, Exception ex);
        void Ec2Console(LoggingLevel level, IFormatProvider provider, string format, params object[] args);

        void Ec2Console(LoggingLevel level, string format, params object[] args);

        void Error(string message);

        void Error(string message, Exception ex);
        void ErrorFormat(IFormatProvider provider, string format, params object[] args);
        void ErrorFormat(string format, params object[] args);

        void Fatal(string message);

        void Fatal(string message, Exception ex);
        void FatalFormat(IFormatProvider provider, string format, params object[] args);
        void FatalFormat(string format, params object[] args);


        void Info(string message);

        void Info(string message, Exception ex);

        void InfoFormat(IFormatProvider provider, string format, params object[] args);

        void InfoFormat(string format, params object[] args);

        void Warn(string message);

        void Warn(string message, Exception ex);

        void WarnFormat(IFormatProvider provider, string format, params object[] args);

        void WarnFormat(string format, params object[] args);
    }
}
