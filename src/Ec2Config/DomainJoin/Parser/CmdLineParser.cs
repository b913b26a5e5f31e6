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
    using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
    using Amazon.Runtime;
    using Amazon.Runtime.CredentialManagement;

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
        /// <remarks>
        /// Builds the plugin's JSON configuration from the arguments and from any
        /// shared-credentials profile. It returns the parse result so the caller can stop on errors
        /// or help, and it serializes the configuration even when there are errors.
        /// </remarks>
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
            string desiredComputerName = null;

            // Command line args are 
            // --working-directory populates the pluginApplyContext.WorkingDirectory
            // --document-id populates the pluginApplyContext.DocumentId
            // 
            // These two parameters are used by the plugin host.
            AWSCredentials awsCredentials = null;

            // if there is an environment variable setup, then set it
            // so the AWSCredentialsFactory/AWSSDK will use it
            var ec2ConfigCredsFile = System.Environment.GetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE");
            // With no AWS_PROFILE set, the "default" profile is used.
            var profileName = System.Environment.GetEnvironmentVariable("AWS_PROFILE") ?? "default";

            CredentialProfileStoreChain chain;
            if (string.IsNullOrEmpty(ec2ConfigCredsFile))
            {
                chain = new CredentialProfileStoreChain();
            } 
            else
            {
                Console.Out.WriteLine("Using AWS_SHARED_CREDENTIALS_FILE = " + ec2ConfigCredsFile);
                log.Info("Using AWS_SHARED_CREDENTIALS_FILE = " + ec2ConfigCredsFile);
                chain = new CredentialProfileStoreChain(ec2ConfigCredsFile);
            }

            CredentialProfile profile;
            // If the profile is missing or unusable, awsCredentials stays null and no keys go into
            // the configuration.
            if (chain.TryGetProfile(profileName, out profile) &&
                AWSCredentialsFactory.TryGetAWSCredentials(profile, chain, out awsCredentials))
            {
                Console.Out.WriteLine("Using AWS_PROFILE = " + profileName);
                log.Info("Using AWS_PROFILE = " + profileName);
            }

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
            // Not given a default, so dnsIpAddress stays an empty list when the option is left
            // out, and DnsIpAddresses then stays unset.
            parser.Setup<List<string>>("dns-addresses").Callback(d => dnsIpAddress = d)
                .WithDescription("Set two dns addresses.");

            // The proxy server address.
            parser.Setup<string>("proxy-address").Callback(proxy => proxyAddress = proxy)
                .WithDescription("Set the proxy server address.").SetDefault(string.Empty);

            // The no_proxy.
            parser.Setup<List<string>>("no-proxy").Callback(non => noProxy = non)
                .WithDescription("Set the no_proxy address.");

            parser.Setup<string>("set-hostname")
                .Callback(hostname => desiredComputerName = hostname)
                .WithDescription("Optional parameter to set hostname.")
                .SetDefault(string.Empty);

            // Asking for help only logs the usage text. Main then exits because HelpCalled is set.
            parser.SetupHelp("h", "help", "?").Callback(text => log.InfoFormat("Usage:{0}{1}", Environment.NewLine, parser.BuildHelpText()));
            var parserResult = parser.Parse(args);

            if (!string.IsNullOrEmpty(proxyAddress))
            {
                // This sets the process-wide default proxy before anything that makes web requests
                // runs. noProxy entries are passed as bypass patterns.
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

            jsonData.ComputerName = desiredComputerName;

            // Only the fact that a key is in use is logged. The key values go into the
            // configuration JSON, not into the log.
            if (awsCredentials != null)
            {
                jsonData.AWSAccessKeyId = awsCredentials.GetCredentials().AccessKey;
                if (!string.IsNullOrEmpty(jsonData.AWSAccessKeyId))
                {
                    Console.Out.WriteLine("Using AWS Access Key");
                    log.Info("Using AWS Access Key");
                }

                jsonData.AWSSecretKeyId = awsCredentials.GetCredentials().SecretKey;
                if (!string.IsNullOrEmpty(jsonData.AWSSecretKeyId))
                {
                    Console.Out.WriteLine("Using AWS Secret Key");
                    log.Info("Using AWS Secret Key");
                }

                jsonData.AWSSessionToken = awsCredentials.GetCredentials().Token;
                if (!string.IsNullOrEmpty(jsonData.AWSSessionToken))
                {
                    Console.Out.WriteLine("Using AWS Session token");
                    log.Info("Using AWS Session token");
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
