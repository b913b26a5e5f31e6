using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin;
using Fclp.Internals;
using Fclp.Internals.Extensions;
using Newtonsoft.Json;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;

namespace Ec2Config.DomainJoin.Parser
{
    internal class CmdLineParser
    {
        /// <summary>
        /// Builds the plugin's JSON configuration from the arguments and from any
        /// shared-credentials profile. It returns the parse result so the caller can stop on errors
        /// or help, and it serializes the configuration even when there are errors.
        /// </summary>
        public Fclp.ICommandLineParserResult Parse(string[] args, PluginArgs pluginArgs, PluginApplyContext pluginApplyContext, Ec2SDomainJoin ec2SDomainJoin)
        {
            log.Debug("parsing command line arguments");

            var parser = new Ec2ConfigCommandLineParser()
            {
                IsCaseSensitive = false
            };

            // Command line args are 
            // --working-directory populates the pluginApplyContext.WorkingDirectory
            // --document-id populates the pluginApplyContext.DocumentId
            // 
            // These two parameters are used by the plugin host.
            string directoryId = null;
            string directoryName = null;
            string directoryOU = null;
            List<string> dnsIpAddress = new List<string>();
            string proxyAddress = null;
            List<string> noProxy = new List<string>();
            string desiredComputerName = null;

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


            parser.Setup<string>("working-directory")
                .Callback(w => pluginApplyContext.WorkingDirectory = w).WithDescription("Set the working directory.")
                .SetDefault(string.Empty);

            parser.Setup<string>("document-id")
                .Callback(d => pluginApplyContext.DocumentId = d).WithDescription("Set the document id.")
                .SetDefault(string.Empty);

            parser.Setup<string>("directory-id")
                .Callback(di => directoryId = di)
                .WithDescription("Set the directory id.")
                .SetDefault(string.Empty);

            parser.Setup<string>("directory-name")
                .Callback(name => directoryName = name)
                .WithDescription("Set the directory name.")
                .SetDefault(string.Empty);

            parser.Setup<string>("directory-ou")
                .Callback(ou => directoryOU = ou)
                .WithDescription("Set the directory OU.")
                .SetDefault(string.Empty);


            parser.Setup<string>('r', "instance-region")
                .Callback(region => ec2SDomainJoin.instanceRegion = region)
                .WithDescription("Set the instance region.")
                .SetDefault(string.Empty);

            // Not given a default, so dnsIpAddress stays an empty list when the option is left
            // out, and DnsIpAddresses then stays unset.
            parser.Setup<List<string>>("dns-addresses")
                .Callback(d => dnsIpAddress = d)
                .WithDescription("Set two dns addresses.");

            parser.Setup<string>("proxy-address")
                .Callback(proxy => proxyAddress = proxy)
                .WithDescription("Set the proxy server address.")
                .SetDefault(string.Empty);

            parser.Setup<List<string>>("no-proxy")
                .Callback(non => noProxy = non)
                .WithDescription("Set the no_proxy address.");

            parser.Setup<string>("set-hostname")
                .Callback(hostname => desiredComputerName = hostname)
                .WithDescription("Optional parameter to set hostname.")
                .SetDefault(string.Empty);

            parser.SetupHelp("h", "help", "?").Callback(text => log.InfoFormat("Usage:{0}{1}", Environment.NewLine, parser.BuildHelpText()));

            var result = parser.Parse(args);

            // This sets the process-wide default proxy before anything that makes web requests
            // runs. noProxy entries are passed as bypass patterns.
            if (!String.IsNullOrEmpty(proxyAddress))
            {
                WebRequest.DefaultWebProxy = new WebProxy(proxyAddress, false, noProxy.ToArray());
            }

            var jsonData = new JsonData();

            jsonData.DirectoryId = directoryId;
            jsonData.DirectoryName = directoryName;
            jsonData.DirectoryOU = directoryOU;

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


            pluginArgs.PluginConfiguration = JsonConvert.SerializeObject(jsonData);

            if (result.HasErrors)
            {
                log.Error(result.ErrorText);
                parser.HelpOption.ShowHelp(parser.Options);
            }

            return result;
        }

        readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CmdLineParser));
    }

    internal class CommandLineOptionExtent
    {
        public string LongName { get; set; }
        public bool IsExcludeFromHelp { get; set; }
        public int NestedLevel { get; set; }
        public string Indent { get { return new string('\t', NestedLevel); } }
        public bool IsNestedCommand { get { return NestedLevel > 0; } }
    }
}
