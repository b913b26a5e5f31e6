/*
 * Adapts an NLog logger to the plugin's abstract Logger. Each level's four overloads map onto the
 * NLog method of the same level. Formatted overloads build the text with string.Format before
 * handing it over. The logger is either injected or chosen from the constructing class's name by
 * walking the stack.
 */
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl
{
    public class NlogLogger : Logger 
    {
        /// <summary>
        /// Set once by a constructor and used by every logging call; both constructors must assign
        /// it.
        /// </summary>
        private NLog.Logger log;

        public NlogLogger(NLog.Logger log)
        {
            Guard.AgainstNull(log, "log");
            this.log = log;
        }
        
        /// <summary>
        /// Takes its NLog logger name from whichever class constructed this instance.
        /// </summary>
        public NlogLogger()
        {
            this.SetLoggerInstance();
        }
        private void SetLoggerInstance()
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame[] stackFrames = stackTrace.GetFrames();
            // Frames of SetLoggerInstance and of this constructor are skipped, so the name comes
            // from the first frame outside NlogLogger, the code that called new.
            var classType = stackFrames.Select(frame => new
            {
                frame,
                type = frame.GetMethod().DeclaringType
            })
                .Where(a => a.type != typeof(NlogLogger))
                .Select(a => a.type)
                .First();

            this.log = NLog.LogManager.GetLogger(classType.FullName);
        }

        public override void Debug(string message)
        {
            log.Debug(message);
        }

        public override void Debug(string message, Exception ex)
        {
            log.Debug(message, ex);
        }

        public override void DebugFormat(IFormatProvider provider, string format, params object[] args)
        {
            // The message is formatted here, so NLog receives finished text; a format string whose
            // placeholders exceed args throws a FormatException at this point.
            log.Debug(
            string.Format(provider, format, args));
        }

        public override void DebugFormat(string format, params object[] args)
        {
            // Without an explicit provider the current culture decides how numbers and dates
            // appear, e.g. 1.5 may print as "1,5".
            log.Debug(
            string.Format(CultureInfo.CurrentCulture, format, args));
        }

        /// <summary>
        /// The level argument is not consulted; all four Ec2Console overloads write through NLog at
        /// Debug.
        /// </summary>
        public override void Ec2Console(LoggingLevel level, string message)
        {
            log.Debug(message);
        }
        public override void Ec2Console(LoggingLevel level, string message, Exception ex)
        {
            log.Debug(message, ex);
        }
        public override void Ec2Console(LoggingLevel level, IFormatProvider provider, string format, params object[] args)
        {
            log.Debug(
            string.Format(provider, format, args));
        }
        public override void Ec2Console(LoggingLevel level, string format, params object[] args)
        {
            log.Debug(
            string.Format(CultureInfo.CurrentCulture, format, args));

        }
        public override void Info(string message)
        {
            log.Info(message);
        }

        public override void Info(string message, Exception ex)
        {
            log.Info(message, ex);
        }

        public override void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.Info(
            string.Format(provider, format, args));
        }

        public override void InfoFormat(string format, params object[] args)
        {
            log.Info(
                string.Format(CultureInfo.CurrentCulture, format, args));
        }

        public override void Warn(string message)
        {
            log.Warn(message);
        }

        public override void Warn(string message, Exception ex)
        {
            log.Warn(message, ex);
        }

        public override void WarnFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.Warn(
            string.Format(provider, format, args));
        }

        public override void WarnFormat(string format, params object[] args)
        {
            log.Warn(
            string.Format(CultureInfo.CurrentCulture, format, args));
        }

        public override void Error(string message)
        {
            log.Error(message);
        }

        public override void Error(string message, Exception ex)
        {
            log.Error(message, ex);
        }

        public override void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.Error(
            string.Format(provider, format, args));
        }

        public override void ErrorFormat(string format, params object[] args)
        {
            log.Error(
                    string.Format(CultureInfo.CurrentCulture, format, args));
        }

        public override void Fatal(string message)
        {
            log.Fatal(message);
        }

        public override void Fatal(string message, Exception ex)
        {
            log.Fatal(message, ex);
        }

        public override void FatalFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.Fatal(
            string.Format(provider, format, args));
        }

        public override void FatalFormat(string format, params object[] args)
        {
            log.Fatal(
                string.Format(CultureInfo.CurrentCulture, format, args));
        }
    }
    
}
