/*
 * Runs the domain join as a command-line program: it sets up logging, turns the arguments into the
 * plugin context and JSON configuration, then applies the join and maps its result to the process
 * exit code. Help or parse errors end the run with code 1 before any join is tried.
 */
using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
using Ec2Config.DomainJoin.Parser;

namespace Ec2Config.DomainJoin
{
    /// <summary>
    /// main class.
    /// </summary>
    internal partial class Program
    {
        /// <summary>
        /// Shared between Main and DomainJoin; Main must fill both before DomainJoin runs.
        /// </summary>
        static PluginApplyContext pluginApplyContext;

        private static PluginArgs pluginArgs;

        /// <summary>
        /// main method.
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // log4net reads App.config here rather than through an assembly attribute: Mono resolves
            // assembly attributes before the Costura loader is attached, which would lose log4net.
            log4net.Config.XmlConfigurator.Configure();
            var ec2SDomainJoin = new Ec2SDomainJoin();
            pluginApplyContext = new PluginApplyContext();

            LoggingConfiguration.ConfigureLogging();
            pluginApplyContext.Log = LogFactory.GetLogger(typeof(Program));

            pluginArgs = new PluginArgs();

            var parser = new CmdLineParser();
            var parserResult = parser.Parse(args, pluginArgs, pluginApplyContext, ec2SDomainJoin);

            // Help counts as a failure here, so a caller also sees exit code 1 for it.
            if (parserResult.HelpCalled || parserResult.HasErrors)
            {
                Environment.Exit(1);
            }

            DomainJoin(ec2SDomainJoin);
        }

        private static void DomainJoin(Ec2SDomainJoin ec2SDomainJoin)
        {
            var result = ec2SDomainJoin.Apply(pluginApplyContext, pluginArgs);
            Console.WriteLine(result.ToString());

            if (result.Status == ResultStatus.Passed)
            {
                Environment.Exit(0);
            }

            // A join that needs a restart asks for the reboot, then still reports success with
            // code 0.
            if (result.Status == ResultStatus.PassedAndReboot)
            {
                var restartManager = new RestartManager();
                restartManager.RebootMachine();
                Environment.Exit(0);
            }

            // Any other status, failure included, exits with 1.
            Environment.Exit(1);
        }
    }
}
