/*
 * Sets up NLog for the process by loading an XML configuration file beside the entry assembly.
 * Before loading, it makes sure a log directory exists and that the LOG_DIR environment variable
 * names it. The parameterless overload uses "NLog.config". PluginArgs holds the two strings a
 * plugin is started with.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

#endregion

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    public static class LoggingConfiguration
    {
        private const string EnvironmentVariable = "LOG_DIR";
        private const string NLogConfigFile = "NLog.config";
        private const string LogsDirectory = "Logs";
        private const string AmazonEc2ConfigDirectory = @"Amazon\Ec2Config";

        [SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings",
            Justification = "Appropriate use here")]
        public static void ConfigureLogging()
        {
            ConfigureLogging(NLogConfigFile);
        }

        [SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings",
            Justification = "Appropriate use here")]
        public static void ConfigureLogging(string nlogConfigFile)
        {
            // Puts "Framework" under the key NDC in NLog's global diagnostics context, where any
            // layout can read it.
            NLog.GlobalDiagnosticsContext.Set("NDC", "Framework");

            // GetEntryAssembly can be null, for instance when managed code is entered from
            // unmanaged code, so the executing assembly's folder is used instead.
            var assemblyDirectory = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);

            // Runs before the configuration is loaded, so LOG_DIR is already set in the process
            // environment when NLog reads the file.
            string logDirectory = GetLogDirectory();
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(assemblyDirectory, nlogConfigFile));
            NLog.LogManager.GetLogger(typeof (LoggingConfiguration).FullName).Debug("Logging configured at: " + logDirectory);
        }

        private static string GetLogDirectory()
        {
            try
            {
                var logdirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AmazonEc2ConfigDirectory);

                var logFilesLocation = Environment.GetEnvironmentVariable(EnvironmentVariable);

                // The fallback applies when LOG_DIR is unset, empty or holds its own name; the
                // fallback is Logs under a fixed folder in common application data.
                if (string.IsNullOrEmpty(logFilesLocation) ||
                    String.Equals(EnvironmentVariable, (Environment.GetEnvironmentVariable(EnvironmentVariable))))
                {
                    logFilesLocation = Path.Combine(logdirectory, LogsDirectory);
                    // Only this process's environment is changed.
                    Environment.SetEnvironmentVariable(EnvironmentVariable, logFilesLocation);
                }

                if (!Directory.Exists(logFilesLocation))
                {
                    Directory.CreateDirectory(logFilesLocation);
                }

                return logFilesLocation;
            }
            catch (Exception e)
            {
                // io may fail due to permissions, so lets let it silently fail
                return string.Empty;
            }
        }
    }
    //Plugin start up parameters
    [Serializable]
    public class PluginArgs
    {
        public string PluginConfiguration { get; set; }
        public string PluginFriendlyName { get; set; }
    }
}
