using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Unity;
using Amazon.ZalraLor.Config.Plugins.DomainJoin;
using Ec2Config.DomainJoin.Parser;

namespace Ec2Config.DomainJoin
{
    class Program
    {
        static PluginApplyContext pluginApplyContext;

        static PluginArgs pluginArgs;

        public static void Main(string[] args)
        {
            var ec2SDomainJoin = new Ec2SDomainJoin();
            pluginApplyContext = new PluginApplyContext();

            // Logging is set up before the logger is fetched, so the logger picks up the
            // configured appenders.
            LoggingConfiguration.ConfigureLogging();
            pluginApplyContext.Log = LogFactory.GetLogger(typeof(Program));

            pluginArgs = new PluginArgs();

            var parser = new CmdLineParser();
            var result = parser.Parse(args, pluginArgs, pluginApplyContext, ec2SDomainJoin);

            // Asking for help also exits with 1, so scripts see it as a run that did not join.
            if (result.HelpCalled || result.HasErrors)
                Environment.Exit(1);

            DomainJoin(ec2SDomainJoin);
        }

        private static void DomainJoin(Ec2SDomainJoin ec2SDomainJoin)
        {
            var result = ec2SDomainJoin.Apply(pluginApplyContext, pluginArgs);
            Console.WriteLine("{0}", result);

            if (result.Status == ResultStatus.Success)
                Environment.Exit(0);

            // A reboot is needed when a rename is pending. The process exits with 0 once the
            // reboot has been requested.
            if (result.Status == ResultStatus.WaitForReboot)
            {
                var rebootManager = new RestartManager();
                rebootManager.RebootMachine();
                Environment.Exit(0);
            }

            Environment.Exit(1);
        }
    }
}
