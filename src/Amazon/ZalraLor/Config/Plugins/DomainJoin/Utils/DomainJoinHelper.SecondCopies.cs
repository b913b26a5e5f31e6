// Second copies of DomainJoinHelper's members that DomainJoinHelper.cs holds in their fuller or
// equal form, kept as the first commit wrote them and left out of the build (see README).
// Its LoadLibraryEx preload, DomainJoinWithMachineAccount, ResolveHostEntry and
// DnsResolve(hostName, dnsIpAddresses) now stand in DomainJoinHelper.cs.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.IO;
using System.Web.Security;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;
using Heijden.DNS;
using Microsoft.Win32;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    /// <summary>
    /// Joins this machine to a domain through netapi32. If the first attempt fails, it retries on
    /// each IP-enabled adapter in turn with the requested DNS servers. It records in an
    /// IDomainJoinMemento what RollBackIfNecessary must later undo: the adapter it changed, whether
    /// the name resolved unaided, and the computer name. Apart from the logger it keeps no state
    /// between calls.
    /// </summary>
    public class DomainJoinHelper : IDomainJoinHelper
    {
        private readonly ILogger log;

        public DomainJoinHelper(ILogger log)
        {
            this.log = log;
        }

        /// <summary>
        /// Returns a Win32 error code, with 0 meaning success. A null lpServer targets the local
        /// machine. The last argument takes JoinOptions values combined with a bitwise OR.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint NetJoinDomain(string lpServer, string lpDomain, string lpAccountOu, string lpAccount, string lpPassword, JoinOptions nameType);

        private const int RetryTimeoutMilliseconds = 500;

        /// <summary>
        /// SetComputerNameEx writes a pending rename under this key. Until the restart, what
        /// GetCurrentComputerName reads here can differ from Environment.MachineName.
        /// </summary>
        private const string ComputerNameRegKey = @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName";

        /// <summary>
        /// Membership.GeneratePassword(14, 4) gives 14 characters, at least 4 of them
        /// non-alphanumeric. With the four appended characters the result is 18 characters long.
        /// </summary>
        public string GeneratePassword()
        {
            log.Info("Generating a random password");
            // Pad with extra text to ensure policy compliance. Should
            // not be necessary, but requirements seem a little squirrely around passwords.
            return Membership.GeneratePassword(14, 4) + "A1a!";
        }

        /// <summary>
        /// Bit flags for NetJoinDomain's join options, meant to be ORed together. For example,
        /// joining and creating the account is 0x1 | 0x2 = 0x3.
        /// </summary>
        [Flags]
        private enum JoinOptions : int
        {
            NetsetupJoinDomain = 0x00000001,
            NetsetupAcctCreate = 0x002, // Create the account in Active Directory
            NetsetupAcctDelete = 0x004, // Delete the machine account
            NetsetupWin9XUpgrade = 0x010, // Upgrade a Windows 9x computer to a Windows domain member. Used only for upgrading a Windows 95/98 computer to a domain member
            NetsetupDomainJoinIfJoined = 0x00000020, // Allow a join to a new domain even if the computer is already joined to a domain.
            NetsetupJoinUnsecure = 0x00000040, // Perform an unsecured domain join.
            NetsetupMachinePwdPassed = 0x00000080, // The machine password is passed in the lpPassword parameter if a join password is required. This password should only be set by a network provider specifically implementing this feature.

            NetsetupJoinWithNewName = 0x00000400, // Rename the machine as part of the join.
            NetsetupJoinReadonly = 0x00000800, // Perform a read-only computer account reuse join.
            NetsetupDeferSpnSet = 0x100,//Defer SPN Set
        }

        /// <summary>
        /// Values run from 0 to 7 in declaration order and are passed to SetComputerNameEx as its
        /// name type. RenameComputer uses ComputerNamePhysicalDnsHostname, which is 5.
        /// </summary>
        [Flags]
        private enum ComputerNameFormatEnum : int
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified
        }

        public string GetCurrentComputerName()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ComputerNameRegKey))
            {
                // OpenSubKey gives null when the key does not exist.
                if (key == null)
                {
                    throw new Exception(
                        @"Registry location 'SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName' is not readable.");
                }

                // The cast with as yields null when the ComputerName value is absent or is not a
                // string, so callers can receive null instead of an exception.
                var computerName = key.GetValue("ComputerName") as string;
                return computerName;
            }
        }

        public string GetCurrentDomainName()
        {
            // Reads the domain name as reported by the local IP stack. It makes no directory or
            // registry call of its own.
            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        /// <summary>
        /// Finds the IP-enabled WMI adapter whose SettingID equals adapter.NetworkAdapterGuid,
        /// ignoring case, and calls SetDNSServerSearchOrder on it. The servers it sets come from
        /// dnsServers when that list is non-empty. Otherwise it uses DHCP when the adapter was
        /// automatic, or else the adapter's saved DnsIpAddress list. Calling it with only the
        /// adapter therefore restores the snapshot taken by GetNetworkAdapters.
        /// </summary>
        public void SetDnsServerAdresses(NetworkAdapterConfigurationDto adapter, IEnumerable<string> dnsServers = null)
        {
            // This stays false when no adapter matches, when GetMethodParameters returns null, or
            // when WMI reports a failure code. Each of those cases ends in the
            // InvalidDataException below.
            var isAdapterFound = false;
            var networkAdapterGuid = adapter.NetworkAdapterGuid;

            try
            {
                using (var wmi = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (var objMOC = wmi.GetInstances())
                    {
                        foreach (System.Management.ManagementBaseObject t in objMOC)
                        {
                            // Each WMI object is disposed at the end of its own iteration,
                            // including the ones skipped by continue.
                            using (var objMO = (System.Management.ManagementObject)t)
                            {
                                if (IsIpEnabled(objMO) == false)
                                    continue;

                                if (string.Equals(networkAdapterGuid, (string)objMO["SettingID"], StringComparison.OrdinalIgnoreCase))
                                {
                                    using (var objdns = objMO.GetMethodParameters("SetDNSServerSearchOrder"))
                                    {
                                        if (objdns != null)
                                        {
                                            if (dnsServers != null && dnsServers.Any())
                                            {
                                                log.DebugFormat("Setting adapter = {0} with provided Dns Address = {1}", adapter.Caption, string.Join(",", dnsServers.ToArray()));
                                                objdns["DNSServerSearchOrder"] = dnsServers.ToArray();
                                            }
                                            else if (adapter.ObtainDnsServerAddressAutomatically)
                                            {
                                                log.DebugFormat("Resetting adapter = {0} to obtain DNS server addresses automatically.", adapter.Caption);
                                                // A null search order makes Windows take DNS servers
                                                // from DHCP again.
                                                objdns["DNSServerSearchOrder"] = null;
                                            }
                                            else
                                            {
                                                log.DebugFormat("Resetting adapter = {0} with Dns Address = {1}", adapter.Caption, string.Join(",", adapter.DnsIpAddress.ToArray()));
                                                objdns["DNSServerSearchOrder"] = adapter.DnsIpAddress.ToArray();
                                            }

                                            // WMI's return values 0 and 1 (reboot required) mean
                                            // success; any other leaves the adapter not found.
                                            var outParameters = objMO.InvokeMethod("SetDNSServerSearchOrder", objdns, null);
                                            isAdapterFound = (uint)outParameters["ReturnValue"] <= 1;
                                            // Only the first matching adapter is changed.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to set DNS server addresses.", ex);
                throw;
            }

            // This check sits outside the try, so this exception is not logged by the catch above.
            if (!isAdapterFound)
            {
                throw new InvalidDataException("Unable to Set Dns address of the adapter. Please check the provided arguments.");
            }
        }

        /// <summary>
        /// Tries the join with the current DNS settings first. If that returns non-zero, it walks
        /// memento.NetworkAdapters in dictionary order. For each adapter it records it as
        /// AdapterToRollback, points it at domainJoinDto.DnsIpAddresses and joins again. On success
        /// it stops and leaves that adapter changed; on failure it restores the adapter and moves
        /// on. If no attempt returns 0, it throws InvalidDataException with the last code.
        /// </summary>
        public void EvaluateNetworkAdaptersAndDomainJoin(DomainJoinDto domainJoinDto, IDomainJoinMemento domainJoinMemento, string desiredComputerName, string accountCreationPassword)
        {
            Guard.AgainstNull(domainJoinDto, "domainJoinDto", "domainJoinDto cannot be null");
            Guard.AgainstNull(domainJoinMemento, "domainJoinMemento", "domainJoinMemento cannot be null");
            Guard.AgainstNull(domainJoinMemento.NetworkAdapters, "NetworkAdapters", "NetworkAdapters cannot be null");
            Guard.AgainstNull(desiredComputerName, "desiredComputerName", "desiredComputerName cannot be null");

            log.Info("Performing domain join");

            var accountOu = domainJoinDto.DesiredDirectoryOu;

            // A blank OU becomes null, so NetJoinDomain places the account in the domain's default
            // computer container.
            if (accountOu.IsNullOrWhiteSpace())
            {
                accountOu = null;
            }

            var computerNameDuringJoin = desiredComputerName;

            log.InfoFormat("Environment.MachineName={0}, desiredComputerName = {1}", Environment.MachineName, desiredComputerName);
            // The comparison ignores case. With MachineName WIN-AB and a desired name of win-ab,
            // the join uses win-ab directly and no rename is logged.
            if (!string.Equals(Environment.MachineName, desiredComputerName, StringComparison.OrdinalIgnoreCase))
            {
                log.InfoFormat("Machine will get renamed from {0} to {1} pending reboot.", Environment.MachineName, desiredComputerName);

				// Override Computer name during Domain join. We need to rename computer before joining the domain.
				// Hence set it and then rename computer after joining domain
				computerNameDuringJoin = Environment.MachineName;
            }

            var result = DomainJoinWithMachineAccount(computerNameDuringJoin, domainJoinDto.DesiredDirectoryName, accountOu, accountCreationPassword);

            if (result == 0)
            {
                log.Info("Domain join Succeeded.");
            }
            else
            {
                log.InfoFormat("Domain join didn't succeed with default nic settings. Exitcode: {0} Will try after updating adapter settings.", result);
                // Setting this to false makes RollBackIfNecessary restore AdapterToRollback,
                // provided RequireDnsIpAddressesRollback is also set.
                domainJoinMemento.DirectoryNameAutoResolved = false;

                log.Debug("Evaluating network adapters one by one that can domain join the provided directoryName.");
                foreach (var key in domainJoinMemento.NetworkAdapters)
                {
                    log.Debug("Evaluating adapter : " + key.Value.Caption);
                    // The adapter is recorded before its DNS is changed. If SetDnsServerAdresses
                    // or the join throws, rollback still knows which adapter to restore.
                    domainJoinMemento.AdapterToRollback = key.Value;
                    // When DnsIpAddresses is null or empty, SetDnsServerAdresses reapplies the
                    // adapter's snapshot. The retry then runs with unchanged settings.
                    SetDnsServerAdresses(key.Value, domainJoinDto.DnsIpAddresses);

                    log.Info("Performing domain join");
                    result = DomainJoinWithMachineAccount(computerNameDuringJoin, domainJoinDto.DesiredDirectoryName, accountOu, accountCreationPassword);

                    if (result == 0)
                    {
                        log.Info("Domain join succeeded with updated settings on adapter: {0} " + key.Value.Caption);
                        break;
                    }
                    else
                    {
                        log.InfoFormat("Domain join didn't succeed with exitcode={0} with updated settings on adapter: {1}", result, key.Value.Caption);
                        log.Debug("Reverting settings of adapter: {0} " + key.Value.Caption);
                        // Called with no server list, this puts the adapter back to the values
                        // captured in its DTO.
                        SetDnsServerAdresses(key.Value);
                    }
                }
            }
            // The result checked here is the last attempt's code. With no adapters in the memento
            // it is the code from the first join.
            if (result != 0)
            {
                throw new InvalidDataException(string.Format("Domain join failed with exitcode={0}", result));
            }
        }

        /// <summary>
        /// Takes a snapshot of each IP-enabled adapter's DNS configuration, keyed by Caption.
        /// SetDnsServerAdresses later uses it to restore settings. When two adapters share a
        /// caption, the first one found is kept and the others are dropped.
        /// </summary>
        public IDictionary<string, NetworkAdapterConfigurationDto> GetNetworkAdapters()
        {
            log.Debug("Retrieving network adapter configurations that are IP Enabled.");
            using (var mwmi = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (var mobjMoc = mwmi.GetInstances())
                {
                    log.Debug("All network adapter objects count: " + mobjMoc.Count);

                    var adapters = new Dictionary<string, NetworkAdapterConfigurationDto>();

                    try
                    {
                        foreach (var t in mobjMoc)
                        {
                            using (var objMo = (System.Management.ManagementObject)t)
                            {
                                if (IsIpEnabled(objMo) == false)
                                {
                                    continue;
                                }

                                var caption = (string)objMo["Caption"];
                                var adapterGuid = (string)objMo["SettingID"];

                                // Whether DNS was automatic is read from the registry, because
                                // WMI's DNSServerSearchOrder lists DHCP-supplied servers too.
                                var autoObtainnsServerStatus = ObtainDnsServerAddressAutomatically(adapterGuid);

                                var dnsServers = objMo.Properties["DNSServerSearchOrder"].Value;
                                var dnsIpAddress = new List<string>();
                                // The property is null when the adapter has no DNS servers, which
                                // leaves the list empty.
                                if (dnsServers != null)
                                {
                                    dnsIpAddress.AddRange(((Array)dnsServers).Cast<object>().Select(o => o.ToString()));
                                }

                                var networkAdapterConfigurationDto = new NetworkAdapterConfigurationDto
                                {
                                    IpEnabled = true,
                                    ObtainDnsServerAddressAutomatically = autoObtainnsServerStatus,
                                    Caption = caption,
                                    DnsIpAddress = dnsIpAddress,
                                    NetworkAdapterGuid = adapterGuid
                                };

                                log.DebugFormat("NetworkAdapter : {0}", networkAdapterConfigurationDto);
                                if (!adapters.ContainsKey(caption))
                                {
                                    adapters.Add(caption, networkAdapterConfigurationDto);
                                }
                            }
                        }
                        log.Debug("All network adapters that are IpEnabled count:  " + adapters.Count);
                        return adapters;
                    }
                    catch (System.Management.ManagementException ex)
                    {
                        log.Error("An error occured while trying to fetch the DNS addresses: " + ex);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        log.Error("Could not get the current DNS addresses: " + ex);
                        throw;
                    }
                }
            }
        }

        public bool ObtainDnsServerAddressAutomatically(string adapterGuid)
        {
            var status = false;

            var localMachine = Registry.LocalMachine;

            try
            {
                var strRegKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapterGuid;
                using (var regKey = localMachine.OpenSubKey(strRegKey))
                {
                    if (regKey == null)
                    {
                        return status;
                    }

                    var nameServer = (string)regKey.GetValue("NameServer");

                    // Any() on a string is true for any character, so this test is the same as
                    // checking for an empty string.
                    if (nameServer == null || !nameServer.Any())
                        status = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not read Name server from the registry." + ex);
                throw;
            }
            return status;
        }

        /// <summary>
        /// Both WMI loops use this to skip adapters with no IP bound. The property is cast directly
        /// to bool.
        /// </summary>
        private bool IsIpEnabled(System.Management.ManagementObject managementObject)
        {
            return (bool)managementObject["IPEnabled"];
        }

        /// <summary>
        /// Records whether the directory name resolves with the current DNS. If it does not, and
        /// DnsIpAddresses is given, the name must resolve through those servers or an
        /// InvalidDataException is thrown. When DnsIpAddresses is null and resolution fails, it
        /// returns normally with DirectoryNameAutoResolved set to false.
        /// </summary>
        public void EvaluateNetworkEnvironment(DomainJoinDto domainJoinDto, IDomainJoinMemento memento)
        {
            var hostName = domainJoinDto.DesiredDirectoryName;

            log.Debug("Trying to resolve with default nic settings.");
            if (DnsResolve(hostName))
            {
                log.Debug("The provided directory name got resolved with default nic settings.");
                memento.DirectoryNameAutoResolved = true;
            }
            else
            {
                log.Debug("The provided directory name didn't resolve with default nic settings.");
                memento.DirectoryNameAutoResolved = false;

                if (domainJoinDto.DnsIpAddresses != null)
                {
                    log.DebugFormat("Trying to resolve with provided dns settings: {0}", string.Join(",", domainJoinDto.DnsIpAddresses.ToArray()));
                    if (!DnsResolve(hostName, domainJoinDto.DnsIpAddresses))
                    {
                        throw new InvalidDataException(string.Format("{0} domain could not be resolved with {1} dns address.", hostName, string.Join(",", domainJoinDto.DnsIpAddresses.ToArray())));
                    }
                    log.DebugFormat("The provided directory name got resolved with provided dns address. {0}", string.Join(",", domainJoinDto.DnsIpAddresses.ToArray()));
                }
            }
        }

        public bool DnsResolve(string hostName)
        {
            log.DebugFormat("Resolving the directory {0}", hostName);
            var status = false;

            // Makes up to three attempts, each with a new Resolver and no pause between them. It
            // stops at the first answer that holds any address. Exceptions thrown by Resolve are
            // not caught here.
            for (var i = 0; i < 3; i++)
            {
                Resolver resolver = new Resolver();
                var entry = resolver.Resolve(hostName);

                if (entry.AddressList.Length != 0)
                {
                    status = true;
                    break;
                }
            }

            log.DebugFormat("Resolving returned: {0}", status);
            return status;
        }

        /// <summary>
        /// The computer name is rolled back first and independently of DNS, and a failed rename is
        /// only logged. DNS is restored only when RequireDnsIpAddressesRollback is true and
        /// DirectoryNameAutoResolved is false. In that case AdapterToRollback is reset to its
        /// snapshot.
        /// </summary>
        public void RollBackIfNecessary(IDomainJoinMemento domainJoinMemento)
        {
            log.Info("Rolling back DNS server settings if necessary. ");
            if (domainJoinMemento.RequireComputerNameRollback && !RenameComputer(domainJoinMemento.ComputerName))
            {
                log.InfoFormat("Failed to rename computer to {0} during rollback", domainJoinMemento.ComputerName);
            }

            if (!domainJoinMemento.RequireDnsIpAddressesRollback)
            {
                log.Debug("Roll back not required ");
                return;
            }

            if (domainJoinMemento.DirectoryNameAutoResolved)
            {
                log.Debug("Roll back not required ");
                return;
            }

            log.DebugFormat("Rolling back adapter settings that was modified. {0}", domainJoinMemento.AdapterToRollback);
            SetDnsServerAdresses(domainJoinMemento.AdapterToRollback);
            log.Debug("Done rolling back.");
        }

        /// <summary>
        /// Returns false when the call fails. The new name takes effect after the next restart.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool SetComputerNameEx(ComputerNameFormatEnum nameType, string lpBuffer);

        /// <summary>
        /// RollBackIfNecessary also uses this, with the memento's ComputerName, to undo a rename.
        /// </summary>
        public bool RenameComputer(string desiredComputerName)
        {
            log.InfoFormat("Renaming computer to {0}", desiredComputerName);
            return SetComputerNameEx(ComputerNameFormatEnum.ComputerNamePhysicalDnsHostname, desiredComputerName);
        }
    }
}
