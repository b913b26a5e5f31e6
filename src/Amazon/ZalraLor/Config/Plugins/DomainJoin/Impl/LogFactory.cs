/*
 * Creates ILogger instances that wrap NLog loggers, named either by a given string, by a type's
 * full name, or by the calling class found on the stack. An existing NLog logger can also be
 * wrapped as is.
 */
#region

using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
using NLog;
using NLog.Filters;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ILogger = Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils.ILogger;

#endregion

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl
{
    public class LogFactory
    {
        public static ILogger GetLogger(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");
            return new NlogLogger(LogManager.GetLogger(className));
        }

        public static ILogger GetLogger(Type classType)
        {
            Guard.AgainstNull(classType, "classType");
            
            return new NlogLogger(LogManager.GetLogger(classType.FullName));
        }

        public static ILogger GetLogger()
        {
            return GetLoggerInstance();
        }

        private static ILogger GetLoggerInstance()
        {

            // Frames 0 and 1 belong to this class, so the first frame with another declaring type
            // is the caller of GetLogger(); a call from class Foo.Bar yields a logger named
            // "Foo.Bar".
            StackTrace stackTrace = new StackTrace();
            StackFrame[] stackFrames = stackTrace.GetFrames();
            var classType = stackFrames.Select(frame => new
            {
                frame,
                type = frame.GetMethod().DeclaringType
            })
                .Where(a => a.type != typeof(LogFactory))
                .Select(a => a.type)
                .First();
            return new NlogLogger(LogManager.GetLogger(classType.FullName));
        }

        public static ILogger GetLogger(NLog.Logger log)
        {
            return new NlogLogger(log);
        }
    }
}
