using Fclp;
using log4net;
using Newtonsoft.Json;

namespace Ec2Config.DomainJoin.Parser
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using Amazon.ZalraLor.Config.Contracts;
    using Amazon.ZalraLor.Config.Plugins.DomainJoin;

    /// <summary>
    ///     For Parsing command line arguments of the DomainJoin.
    /// </summary>
    class CmdLineParser
    {
        private readonly ILog log = LogManager.GetLogger(typeof(CmdLineParser));

        /// <summary>
        ///     Parses command line arguments of the DomainJoin.
        /// </summary>
        /// <param name="args">The command-line args passed for the plugin.</param>
        /// <param name="pluginArgs">The plugin arguments.</param>
        /// <param name="pluginApplyContext">The plugin apply context.</param>
        /// <param name="ec2SDomainJoin">The ec2 s domain join.</param>
        /// <returns>An ICommandLineParserResult.</returns>
        public ICommandLineParserResult Parse(string[] args, PluginArgs pluginArgs, PluginApplyContext pluginApplyContext, Ec2SDomainJoin ec2SDomainJoin)
        {
            log.Debug("parsing command line arguments");
            // Option names match regardless of case.
            var parser = new Ec2ConfigCommandLineParser { IsCaseSensitive = false };

            string directoryId = null;
            string directoryName = null;
            string directoryOU = null;
            var dnsIpAddress = new List<string>();
            string proxyAddress = null;
            var noProxy = new List<string>();

            // The working directory where files are logged.
            parser.Setup<string>("working-directory").Callback(w => pluginApplyContext.WorkingDirectory = w)
                .WithDescription("Set the working directory.").SetDefault(string.Empty);

            // The document id.
            parser.Setup<string>("document-id").Callback(
                d => pluginApplyContext.DocumentId = d)
                .WithDescription("Set the document id.").SetDefault(string.Empty);

            // The directory id.
            parser.Setup<string>("directory-id").Callback(di => directoryId = di)
                .WithDescription("Set the directory id.").SetDefault(string.Empty);

            // The directory name.
            parser.Setup<string>("directory-name").Callback(name => directoryName = name)
                .WithDescription("Set the directory name.").SetDefault(string.Empty);

            // The directory OU.
            parser.Setup<string>("directory-ou").Callback(ou => directoryOU = ou)
                .WithDescription("Set the directory OU.").SetDefault(string.Empty);

            // The instance region.
            parser.Setup<string>('r', "instance-region").Callback(region => ec2SDomainJoin.instanceRegion = region)
                .WithDescription("Set the instance region.").SetDefault(string.Empty);

            // The dns addresses.
            parser.Setup<List<string>>("dns-addresses").Callback(d => dnsIpAddress = d)
                .WithDescription("Set two dns addresses.");

            // The proxy server address.
            parser.Setup<string>("proxy-address").Callback(proxy => proxyAddress = proxy)
                .WithDescription("Set the proxy server address.").SetDefault(string.Empty);

            // The no_proxy.
            parser.Setup<List<string>>("no-proxy").Callback(non => noProxy = non)
                .WithDescription("Set the no_proxy address.");

            // Asking for help only logs the usage text. Main then exits because HelpCalled is set.
            parser.SetupHelp("h", "help", "?").Callback(text => log.InfoFormat("Usage:{0}{1}", Environment.NewLine, parser.BuildHelpText()));
            var parserResult = parser.Parse(args);

            if (!string.IsNullOrEmpty(proxyAddress))
            {
                // Set process-wide, so every later WebRequest using the default proxy goes through
                // it. Local addresses are not bypassed, and each no-proxy entry is a regular
                // expression matched against the URI.
                WebRequest.DefaultWebProxy = new WebProxy(proxyAddress, false, noProxy.ToArray());
            }

            // convert to JsonData
            var jsonData = new JsonData();
            jsonData.DirectoryId = directoryId;
            jsonData.DirectoryName = directoryName;
            jsonData.DirectoryOU = directoryOU;
            // DnsIpAddresses is assigned only when addresses were given. Otherwise it stays unset,
            // and the helper sees no supplied DNS.
            if (dnsIpAddress.Count > 0)
            {
                jsonData.DnsIpAddresses = new string[dnsIpAddress.Count];
                for (int i = 0; i < dnsIpAddress.Count; i++)
                {
                    jsonData.DnsIpAddresses[i] = dnsIpAddress[i];
                }
            }

            // Serialized even when parsing failed. Main checks HasErrors and exits before the
            // configuration is used.
            pluginArgs.PluginConfiguration = JsonConvert.SerializeObject(jsonData);

            if (parserResult.HasErrors)
            {
                log.Error(parserResult.ErrorText);
                parser.HelpOption.ShowHelp(parser.Options);
            }

            return parserResult;
        }
    }
}
