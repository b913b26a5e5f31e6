/*
 * Base logger for the plugin: five levels plus Ec2Console, each with four overloads for a message,
 * a message and exception, or a format with or without a provider. NlogLogger is the concrete
 * subclass. Deriving from MarshalByRefObject lets callers in another application domain use an
 * instance through a proxy rather than a copy.
 */
#region

using System;

#endregion

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    public abstract class Logger : MarshalByRefObject, ILogger
    {
        public abstract void Debug(string message);
        public abstract void Debug(string message, Exception ex);
        public abstract void DebugFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void DebugFormat(string format, params object[] args);

        public abstract void Ec2Console(LoggingLevel level, string message);
        public abstract void Ec2Console(LoggingLevel level, string message, Exception ex);
        public abstract void Ec2Console(LoggingLevel level, IFormatProvider provider, string format, params object[] args);
        public abstract void Ec2Console(LoggingLevel level, string format, params object[] args);

        public abstract void Error(string message);
        public abstract void Error(string message, Exception ex);
        public abstract void ErrorFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void ErrorFormat(string format, params object[] args);

        public abstract void Fatal(string message);
        public abstract void Fatal(string message, Exception ex);
        public abstract void FatalFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void FatalFormat(string format, params object[] args);

        public abstract void Info(string message);
        public abstract void Info(string message, Exception ex);
        public abstract void InfoFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void InfoFormat(string format, params object[] args);

        public abstract void Warn(string message);
        public abstract void Warn(string message, Exception ex);
        public abstract void WarnFormat(IFormatProvider provider, string format, params object[] args);
        public abstract void WarnFormat(string format, params object[] args);
    }
}
