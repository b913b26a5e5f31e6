// Tests that call the plug-in's classes in the test process. Mono reads MONO_REGISTRY_PATH once, at
// the first registry access, so the module initializer gives the process its own store before any
// test runs, and tests run one at a time so that they share it in turn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Plugins.DomainJoin;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>Not in net48; the compiler runs a method marked with it when the module loads.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace DomainJoin.Tests
{
    /// <summary>
    /// Shared by the in-process tests: the process's private registry store, and a context and
    /// arguments built the way the host passes them to Apply.
    /// </summary>
    public static class InProcess
    {
        /// <summary>
        /// A new directory name for each test process, from a random GUID, so two test runs at once
        /// never write the same store.
        /// </summary>
        public static readonly string Store = Path.Combine(Path.GetTempPath(), "domainjoin-tests-registry-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs when the test module loads, so the variable is set before any test's first registry
        /// access. The store is deleted recursively at process exit, and the Exists check covers a
        /// run that never created it.
        /// </summary>
        [ModuleInitializer]
        internal static void UseOwnStore()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                if (Directory.Exists(Store)) Directory.Delete(Store, true);
            };
        }

        /// <summary>
        /// A fresh context for each call, with a logger and soft and hard stop timeouts of 5
        /// seconds each.
        /// </summary>
        public static PluginApplyContext Context()
        {
            return new PluginApplyContext
            {
                Log = LogFactory.GetLogger(typeof(InProcess)),
                FrameworkMetadata = new FrameworkMetadata { SoftStopTimeoutInSeconds = 5, HardStopTimeoutInSeconds = 5 },
            };
        }

        /// <summary>
        /// The JSON is built by concatenation, so directoryId must not hold a quote or a backslash.
        /// </summary>
        public static PluginArgs Args(string directoryId)
        {
            // the key fields must be present (Required.AllowNull), as the command line's configuration has them
            return new PluginArgs
            {
                PluginConfiguration = "{\"directoryId\":\"" + directoryId + "\",\"directoryName\":\"" + StandIns.DirectoryName + "\"," +
                    "\"awsAccessKeyId\":null,\"awsSecretKeyId\":null,\"awsSessionToken\":null}",
            };
        }
    }

    public class InProcessTests
    {
        [Theory]
        [InlineData(false, false, "127.0.0.12")]
        [InlineData(true, true, "127.0.0.12")]
        [InlineData(true, false, "")]
        public void RollBackRestoresTheAdapterOnlyWhenTheJoinChangedIt(bool requireDnsRollback, bool autoResolved, string nameServer)
        {
            StandIns.Seed(InProcess.Store, "HOST", "127.0.0.1");
            using (var key = Registry.LocalMachine.OpenSubKey(StandIns.AdapterKey(1), true))
            {
                // Flush writes the value to the store at once, as the stub's SetValue does, so the
                // reads that follow see it.
                key.SetValue("NameServer", "127.0.0.12");
                key.Flush();
            }
            // The recorded adapter took its DNS servers from DHCP, so a rollback gives it back to
            // DHCP instead of writing 127.0.0.1.
            var memento = new DomainJoinMemento
            {
                RequireDnsIpAddressesRollback = requireDnsRollback,
                DirectoryNameAutoResolved = autoResolved,
                AdapterToRollback = new NetworkAdapterConfigurationDto
                {
                    NetworkAdapterGuid = StandIns.AdapterGuid(1),
                    Caption = "Ethernet 1",
                    ObtainDnsServerAddressAutomatically = true,
                    DnsIpAddress = new[] { "127.0.0.1" },
                    IpEnabled = true,
                },
            };

            new DomainJoinHelper(InProcess.Context().Log).RollBackIfNecessary(memento);

            Assert.Equal(nameServer, StandIns.Value(InProcess.Store, StandIns.AdapterKey(1), "NameServer"));
        }

        /// <summary>
        /// HTTP 202 Accepted is not OK here, so Apply fails after exactly one CreateComputer call,
        /// with no retry, and calls the helper's rollback.
        /// </summary>
        [Fact]
        public void CreateComputerAnswerOtherThanOkFailsAndRollsBack()
        {
            var helper = new HelperDouble();
            var client = new DirectoryServiceDouble(HttpStatusCode.Accepted);
            // A helper double, an empty memento and the directory double, with a null stop policy.
            using (var plugin = new Ec2SDomainJoin(helper, new DomainJoinMemento(), client, null))
            {
                var result = plugin.Apply(InProcess.Context(), InProcess.Args(StandIns.DirectoryId));

                Assert.Equal(ResultStatus.Failed, result.Status);
                Assert.Equal(1, client.Calls);
                Assert.True(helper.RolledBack);
            }
        }

        [Fact]
        public void ApplyWithoutConfigurationFails()
        {
            // The default constructor, with an empty configuration string: Apply reports Failed
            // and does not throw.
            using (var plugin = new Ec2SDomainJoin())
            {
                var result = plugin.Apply(InProcess.Context(), new PluginArgs { PluginConfiguration = "" });

                Assert.Equal(ResultStatus.Failed, result.Status);
            }
        }

        /// <summary>
        /// The first Apply joins and asks for a reboot. Setting Domain then makes
        /// GetCurrentDomainName report the directory, as after that reboot, so the second Apply
        /// passes without creating the account again and Calls stays 1.
        /// </summary>
        [Fact]
        public void SecondApplyOnTheJoinedMachineChangesNothing()
        {
            var helper = new HelperDouble();
            var client = new DirectoryServiceDouble(HttpStatusCode.OK);
            using (var plugin = new Ec2SDomainJoin(helper, new DomainJoinMemento(), client, null))
            {
                Assert.Equal(ResultStatus.PassedAndReboot, plugin.Apply(InProcess.Context(), InProcess.Args(StandIns.DirectoryId)).Status);
                helper.Domain = StandIns.DirectoryName;

                Assert.Equal(ResultStatus.Passed, plugin.Apply(InProcess.Context(), InProcess.Args(StandIns.DirectoryId)).Status);
                Assert.Equal(1, client.Calls);
            }
        }
    }

    /// <summary>The machine for plug-in tests: no P/Invoke, a join that works, a hook in EvaluateNetworkEnvironment.</summary>
    public class HelperDouble : IDomainJoinHelper
    {
        /// <summary>
        /// Set by a test's Evaluating hook to show that Apply has reached
        /// EvaluateNetworkEnvironment.
        /// </summary>
        public readonly ManualResetEvent Entered = new ManualResetEvent(false);
        /// <summary>
        /// Runs inside EvaluateNetworkEnvironment, so a test can hold Apply there, for example
        /// until a stop is requested.
        /// </summary>
        public Action Evaluating = () => { };
        /// <summary>
        /// Set when RollBackIfNecessary is called, whatever the memento holds.
        /// </summary>
        public bool RolledBack;
        public string Domain = "(none)";

        public bool DnsResolve(string hostName) => true;
        public bool DnsResolve(string hostName, IEnumerable<string> dnsIpAddresses) => true;
        public uint DomainJoinWithMachineAccount(string localServerName, string domainToJoin, string accountOrganizationalUnit, string password) => 0;
        public void EvaluateNetworkAdaptersAndDomainJoin(DomainJoinDto domainJoinDto, IDomainJoinMemento memento, string desiredComputerName, string accountCreationPassword) { }
        public void EvaluateNetworkEnvironment(DomainJoinDto domainJoinDto, IDomainJoinMemento memento) => Evaluating();
        public string GeneratePassword() => "Passw0rd!Passw0rd!";
        public string GetCurrentComputerName() => "HOST";
        public string GetCurrentDomainName() => Domain;
        public IDictionary<string, NetworkAdapterConfigurationDto> GetNetworkAdapters() => new Dictionary<string, NetworkAdapterConfigurationDto>();
        public bool ObtainDnsServerAddressAutomatically(string adapterGuid) => true;
        public void RollBackIfNecessary(IDomainJoinMemento domainJoinMemento) => RolledBack = true;
        public bool RenameComputer(string desiredComputerName) => true;
    }

    /// <summary>A directory service that answers every CreateComputer with the given status.</summary>
    public class DirectoryServiceDouble : IAmazonDirectoryService
    {
        private readonly HttpStatusCode status;

        public DirectoryServiceDouble(HttpStatusCode status)
        {
            this.status = status;
        }

        public int Calls { get; private set; }

        public CreateComputerResponse CreateComputer(CreateComputerRequest request)
        {
            Calls++;
            return new CreateComputerResponse { HttpStatusCode = status };
        }

        public void Dispose()
        {
        }
    }
}
