namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Web.Security;
    using Amazon.ZalraLor.Config.Contracts;
    using Amazon.ZalraLor.Config.Impl;
    using Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl;
    using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;
    using Heijden.DNS;
    using Microsoft.Win32;

    /// <summary>
    ///     Methos that do the actual domain join for windows System
    /// Joins this machine to a domain through netapi32, and reads or changes adapter DNS settings
    /// and the computer name so the join can be retried per adapter and undone afterwards.
    /// </summary>
    public class DomainJoinHelper : IDomainJoinHelper
    {
        private readonly ILogger log;
        /// <summary>
        /// The pause between join attempts, applied only after a code listed in retryExitCodes.
        /// </summary>
        private const int RetryTimeoutMilliseconds = 500;
        /// <summary>
        /// This key holds the name the machine will use after the next restart, so it shows a
        /// pending rename that Environment.MachineName does not.
        /// </summary>
        private const string ComputerNameRegKey = @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName";

        /// <summary>
        /// Returns a Win32 error code, zero on success. The JoinOptions values are passed as one
        /// integer, so they must keep the numbers netapi32 expects.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint NetJoinDomain(
            string lpServer, // the target for this method. usually local machine
            string lpDomain, // the domain name 
            string lpAccountOu, // the OU, can be null if the machine should be placed into the default "COMPUTERS" domain
            string lpAccount, // The account that is needed to join the domain. this is the Managed AD Admin
            string lpPassword, // password of the managed AD Admin.
            JoinOptions nameType);

        /// <summary>
        /// Returns false on failure. The enum argument is passed as its integer value, so
        /// ComputerNameFormatEnum must keep its numbering.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool SetComputerNameEx(ComputerNameFormatEnum nameType, string lpBuffer);

        /// <summary>
        /// Creates instance of DomainJoinHelper.
        /// </summary>
        /// <param name="log"></param>
        public DomainJoinHelper(ILogger log)
        {
            this.log = log;
        }

        /// <summary>
        ///     Generates the password.
        /// Appending "A1a!" makes the 18-character result hold at least one upper-case letter, one
        /// lower-case letter, one digit and one symbol. GeneratePassword(14, 4) on its own fixes
        /// only the length and the count of non-alphanumeric characters.
        /// </summary>
        /// <returns>An 18 char length random password</returns>
        public string GeneratePassword()
        {
            log.Info("Generating a random password");
            // Pad with extra text to ensure policy compliance. Should
            // not be necessary, but requirements seem a little squirrely around passwords.
            return Membership.GeneratePassword(14, 4) + "A1a!";
        }

        /// <summary>
        ///     Gets the current name of the computer.
        /// Reads the active computer name from the registry. This can differ from a pending name
        /// set by RenameComputer that waits for a reboot. Returns null if the value is missing or
        /// not a string.
        /// </summary>
        /// <returns><value>ComputerName</value>  of the system.</returns>
        /// <exception cref="System.Exception">Registry location is not readable.</exception>
        public string GetCurrentComputerName()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ComputerNameRegKey))
            {
                if (key == null)
                {
                    // A missing key throws, so a null return only means the value is absent or not
                    // a string.
                    throw new Exception(
                        @"Registry location 'SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName' is not readable.");
                }

                return key.GetValue("ComputerName") as string;
            }
        }

        /// <summary>
        ///     Gets the current domain name.
        /// </summary>
        /// <returns>The domain name of the system.</returns>
        public string GetCurrentDomainName()
        {
            // The primary DNS suffix of this host; it can be empty when the machine is in no
            // domain.
            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        /// <summary>
        /// Set the DNS servers of the adapter.
        /// Sets the DNS order on the IP-enabled adapter whose SettingID matches the DTO's GUID,
        /// ignoring case. The source is chosen in this order: the given servers if there are any,
        /// then DHCP (null) if the DTO says DNS was automatic, and otherwise the DTO's saved list.
        /// Calling it with no servers therefore restores the captured state.
        /// </summary>
        /// <param name="adapter">The adapter.</param>
        /// <param name="dnsServers">The dns servers.</param>
        /// <exception cref="InvalidDataException">Unable to Set Dns address of the adapter. Please check the provided arguments.</exception>
        public void SetDnsServerAdresses(NetworkAdapterConfigurationDto adapter, IEnumerable<string> dnsServers = null)
        {
            // Stays false unless an IP-enabled adapter with the matching SettingID had its search
            // order set. False leads to the exception below.
            bool modified = false;

            string networkAdapterGuid = adapter.NetworkAdapterGuid;
            try
            {
                using (var mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (ManagementObject item in moc)
                        {
                            using (item)
                            {
                                // Adapters without IP are never changed, matching
                                // GetNetworkAdapters, which lists only IP-enabled ones.
                                if (!IsIpEnabled(item))
                                {
                                    continue;
                                }

                                if (string.Equals(networkAdapterGuid, (string)item["SettingID"], StringComparison.OrdinalIgnoreCase))
                                {
                                    using (var searchOrderParameters =
                                        item.GetMethodParameters("SetDNSServerSearchOrder"))
                                    {
                                        // If the method parameters come back null, the adapter is
                                        // not counted as found, and the call ends in the
                                        // InvalidDataException below.
                                        if (searchOrderParameters != null)
                                        {
                                            // Supplied servers win; an empty list counts as none.
                                            // Without them the adapter is put back to its captured
                                            // state, so calling with null is the restore path.
                                            if (dnsServers != null && dnsServers.Any())
                                            {
                                                log.DebugFormat(
                                                    "Setting adapter = {0} with provided Dns Address = {1}", 
                                                    adapter.Caption,
                                                    string.Join(",", dnsServers.ToArray()));
                                                searchOrderParameters["DNSServerSearchOrder"] = dnsServers.ToArray();
                                            }
                                            else if (adapter.ObtainDnsServerAddressAutomatically)
                                            {
                                                log.DebugFormat(
                                                    "Resetting adapter = {0} to obtain DNS server addresses automatically.",
                                                    adapter.Caption);
                                                // A null search order makes the adapter take its DNS
                                                // servers from DHCP again.
                                                searchOrderParameters["DNSServerSearchOrder"] = null;
                                            }
                                            else
                                            {
                                                log.DebugFormat(
                                                    "Resetting adapter = {0} with Dns Address = {1}",
                                                    adapter.Caption,
                                                    string.Join(",", adapter.DnsIpAddress.ToArray()));
                                                // Writes back the static list captured by
                                                // GetNetworkAdapters.
                                                searchOrderParameters["DNSServerSearchOrder"] = adapter.DnsIpAddress.ToArray();
                                            }

                                            // WMI's return values 0 and 1 (reboot required) mean
                                            // success; any other leaves modified false, which ends
                                            // in the InvalidDataException below.
                                            var outParameters = item.InvokeMethod("SetDNSServerSearchOrder", searchOrderParameters, null);
                                            modified = (uint)outParameters["ReturnValue"] <= 1;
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
            catch (Exception exc)
            {
                log.Error("Failed to set DNS server addresses.", exc);
                // Errors are logged here and rethrown unchanged. The not-found case below is
                // thrown without logging.
                throw;
            }

            // if no adapter was found with the input adapter config throw an error
            // This is raised outside the try, so this case is not logged as a WMI error.
            if (!modified)
            {
                throw new InvalidDataException("Unable to Set Dns address of the adapter. Please check the provided arguments.");
            }
        }

        /// <summary>
        /// Tries to domain join the host using the preconfigured settings then evaluates each interface and tries to domain join.
        /// First tries the join with the current DNS settings. If that fails, it points each
        /// adapter in turn at the given DNS servers and tries again, putting each adapter back the
        /// way it was after a failure. It throws if no attempt returns zero.
        /// </summary>
        /// <param name="desiredComputerName">The desired machine name.</param>
        /// <param name="domainJoinDto">The domain join Dto.</param>
        /// <param name="domainJoinMemento">The domain join memento.</param>
        /// <param name="accountCreationPassword">The account creation password.</param>
        /// <exception cref="System.IO.InvalidDataException">
        /// Domain join failed with exitcode={retval}
        /// </exception>
        public void EvaluateNetworkAdaptersAndDomainJoin(
            DomainJoinDto domainJoinDto,
            IDomainJoinMemento domainJoinMemento,
            string desiredComputerName,
            string accountCreationPassword)
        {
            // The DTO, the memento, its NetworkAdapters and desiredComputerName must be non-null.
            // accountCreationPassword is not checked here.
            Guard.AgainstNull(domainJoinDto, "domainJoinDto", "domainJoinDto cannot be null");
            Guard.AgainstNull(domainJoinMemento, "domainJoinMemento", "domainJoinMemento cannot be null");
            Guard.AgainstNull(
                domainJoinMemento.NetworkAdapters,
                "NetworkAdapters",
                "NetworkAdapters cannot be null");
            Guard.AgainstNull(desiredComputerName, "desiredComputerName", "desiredComputerName cannot be null");

            log.Info("Performing domain join");

            // If there is an existing desired directory OU then retrieve it.
            string desiredDirectoryOU = domainJoinDto.DesiredDirectoryOu;
            // An empty or whitespace OU becomes null, which lets NetJoinDomain place the account
            // in the domain's default computers container.
            if (desiredDirectoryOU.IsNullOrWhiteSpace())
            {
                desiredDirectoryOU = null;
            }

            string computerNameDuringJoin = desiredComputerName;

            // Join with the current machine name when it differs from the desired name; the rename is pending reboot.
            log.InfoFormat("Environment.MachineName={0}, desiredComputerName = {1}", Environment.MachineName, desiredComputerName);
            // Example: MachineName HOST-A with desired name web01 joins as HOST-A, and web01
            // applies after the restart.
            // If a new name is wanted, the join runs under the current name and the rename happens
            // later. The machine account is therefore created under the current name.
            if (!string.Equals(Environment.MachineName, desiredComputerName, StringComparison.OrdinalIgnoreCase))
            {
                log.InfoFormat("Machine will get renamed from {0} to {1} pending reboot.", Environment.MachineName, desiredComputerName);

                // Override Computer name during Domain join. We need to rename computer before joining the domain.
                // Hence set it and then rename computer after joining domain
                // Don't set the desiredComputerName in the machine.
                computerNameDuringJoin = Environment.MachineName;
            }

            uint retval = this.DomainJoinWithMachineAccount(
                computerNameDuringJoin,
                domainJoinDto.DesiredDirectoryName,
                desiredDirectoryOU,
                accountCreationPassword);
            // A first attempt with the adapters as they are. DNS is changed only if this fails.
            if (retval == 0)
            {
                log.Info("Domain join Succeeded.");
            }
            else
            {
                log.InfoFormat(
                    "Domain join didn't succeed with default nic settings. Exitcode: {0} Will try after updating adapter settings.",
                    retval);

                // Set false so RollBackIfNecessary will restore the adapter whose DNS is changed
                // below.
                domainJoinMemento.DirectoryNameAutoResolved = false;
                log.Debug("Evaluating network adapters one by one that can domain join the provided directoryName.");

                foreach (KeyValuePair<string, NetworkAdapterConfigurationDto> adapterKvp in domainJoinMemento.NetworkAdapters
                    )
                {
                    log.Debug("Evaluating adapter : " + adapterKvp.Value.Caption);
                    // Recorded before the DNS change, so a rollback targets this adapter even if
                    // the change or the join throws.
                    domainJoinMemento.AdapterToRollback = adapterKvp.Value;
                    domainJoinMemento.RequireDnsIpAddressesRollback = true;

                    // 2. Update the DNS ip addresses in the network adapter we are handling.
                    // If DnsIpAddresses is null or empty, this resets the adapter to its saved
                    // settings rather than giving it new servers.
                    this.SetDnsServerAdresses(adapterKvp.Value, domainJoinDto.DnsIpAddresses);

                    log.Info("Performing domain join");
                    retval = this.DomainJoinWithMachineAccount(
                        computerNameDuringJoin,
                        domainJoinDto.DesiredDirectoryName,
                        desiredDirectoryOU,
                        accountCreationPassword);

                    // On success the loop stops, and this adapter keeps the supplied DNS servers.
                    if (retval == 0)
                    {
                        log.Info("Domain join succeeded with updated settings on adapter: {0} " + adapterKvp.Value.Caption);

                        // we have succeeded with this nic.
                        break;
                    }

                    log.InfoFormat(
                        "Domain join didn't succeed with exitcode={0} with updated settings on adapter: {1}",
                        retval,
                        adapterKvp.Value.Caption);
                    log.Debug("Reverting settings of adapter: {0} " + adapterKvp.Value.Caption);
                    // The adapter is put back so that only the successful adapter keeps the
                    // new DNS. AdapterToRollback still points to it afterwards.
                    this.SetDnsServerAdresses(adapterKvp.Value, null);
                }
            }

            // With no adapters listed, or all of them failing, retval holds the last nonzero code.
            if (retval != 0)
            {
                throw new InvalidDataException(string.Format("Domain join failed with exitcode={0}", retval));
            }
        }

        /// <summary>
        ///     Gets the network adapters and their addresses of the current system.
        /// </summary>
        /// <returns>All the network adapters that are IP enabled.</returns>
        public IDictionary<string, NetworkAdapterConfigurationDto> GetNetworkAdapters()
        {
            log.Debug("Retrieving network adapter configurations that are IP Enabled.");
            // Keyed by Caption; a later adapter with the same caption is skipped.
            var networkAdapterConfigurations = new Dictionary<string, NetworkAdapterConfigurationDto>();
            using (var mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    log.Debug("All network adapter objects count: " + moc.Count);
                    try
                    {
                        foreach (ManagementObject managementObject in moc)
                        {
                            using (managementObject)
                            {
                                if (!IsIpEnabled(managementObject))
                                {
                                    continue;
                                }

                                string caption = (string)managementObject["Caption"];
                                string adapterGuid = (string)managementObject["SettingID"];
                                // Auto DNS is decided from the registry NameServer value, not from
                                // the WMI search order.
                                bool isAutoDns = this.ObtainDnsServerAddressAutomatically(adapterGuid);
                                // WMI returns null when no static or DHCP servers are listed, and
                                // that gives an empty list.
                                object dnsObj = managementObject.Properties["DNSServerSearchOrder"].Value;

                                var dnsServerAddresses = new List<string>();
                                // A null search order gives an empty list, never null, so ToString
                                // and the restore path can enumerate it.
                                if (dnsObj != null)
                                {
                                    dnsServerAddresses.AddRange(((Array)dnsObj).Cast<object>().Select(o => o.ToString()));
                                }

                                var networkAdapterConfiguration = new NetworkAdapterConfigurationDto
                                {
                                    IpEnabled = true,
                                    ObtainDnsServerAddressAutomatically = isAutoDns,
                                    Caption = caption,
                                    DnsIpAddress = dnsServerAddresses,
                                    NetworkAdapterGuid = adapterGuid
                                };

                                log.DebugFormat("NetworkAdapter : {0}", networkAdapterConfiguration);
                                // Adapters are keyed by caption, so if two share a caption, only
                                // the first one listed is kept.
                                if (!networkAdapterConfigurations.ContainsKey(caption))
                                {
                                    networkAdapterConfigurations.Add(caption, networkAdapterConfiguration);
                                }
                            }
                        }

                        log.Debug("All network adapters that are IpEnabled count:  " + networkAdapterConfigurations.Count);
                    }
                    catch (ManagementException mex)
                    {
                        log.Error("An error occured while trying to fetch the DNS addresses: " + mex);
                        throw;
                    }
                    catch (Exception exc)
                    {
                        log.Error("Could not get the current DNS addresses: " + exc);
                        throw;
                    }
                }
            }

            return networkAdapterConfigurations;
        }

        /// <summary>
        ///     Gets a value indicating whether [obtain DNS server address automatically].
        /// Treats a missing or empty NameServer value as DHCP-assigned DNS. Returns false if the
        /// interface key is absent.
        /// </summary>
        /// <param name="adapterGuid">The adapter GUID.</param>
        /// <returns>
        ///     <c>true</c> if [obtain DNS server address automatically]; otherwise, <c>false</c>.
        /// </returns>
        public bool ObtainDnsServerAddressAutomatically(string adapterGuid)
        {
            bool obtainDnsServerAddressAutomatically = false;
            RegistryKey localMachine = Registry.LocalMachine;
            try
            {
                string key = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapterGuid;
                using (RegistryKey openSubKey = localMachine.OpenSubKey(key))
                {
                    // A missing interface key reports false, so a restore writes back the captured
                    // list rather than switching to DHCP.
                    if (openSubKey == null)
                    {
                        return obtainDnsServerAddressAutomatically;
                    }

                    var nameServers = (string)openSubKey.GetValue("NameServer");
                    // An absent or empty NameServer value means no static servers are set, and
                    // this counts as automatic DNS.
                    if (nameServers == null || !nameServers.Any())
                    {
                        obtainDnsServerAddressAutomatically = true;
                    }
                }
            }
            catch (Exception exc)
            {
                log.Error("Could not read Name server from the registry." + exc);
                throw;
            }

            return obtainDnsServerAddressAutomatically;
        }

        private bool IsIpEnabled(ManagementObject managementObject)
        {
            // Assumes IPEnabled is present as a boolean; a null value would make the cast throw.
            return (bool)managementObject["IPEnabled"];
        }

        /// <summary>
        ///     Evalutes network enviornment and determines is reqd changes are met.
        /// Records whether the domain resolves with the current settings. If it does not, the given
        /// DNS servers must resolve it, or this throws. When there are no given servers, it returns
        /// without checking further.
        /// </summary>
        /// <param name="domainJoinDto">The domain join Dto.</param>
        /// <param name="memento">The memento.</param>
        /// <exception cref="System.IO.InvalidDataException"></exception>
        public void EvaluateNetworkEnvironment(DomainJoinDto domainJoinDto, IDomainJoinMemento memento)
        {
            string directoryName = domainJoinDto.DesiredDirectoryName;
            log.Debug("Trying to resolve with default nic settings.");
            // If the name already resolves, DirectoryNameAutoResolved is set and the supplied DNS
            // addresses are not checked at all.
            if (DnsResolve(directoryName))
            {
                log.Debug("The provided directory name got resolved with default nic settings.");
                memento.DirectoryNameAutoResolved = true;

                // current network configuration can resolve the provided directory name.
                return;
            }

            log.Debug("The provided directory name didn't resolve with default nic settings.");
            memento.DirectoryNameAutoResolved = false;

            // With no supplied addresses the method returns without error even though the name did
            // not resolve; the join attempts then decide.
            if (domainJoinDto.DnsIpAddresses != null)
            {
                log.DebugFormat(
                    "Trying to resolve with provided dns settings: {0}",
                    string.Join(",", domainJoinDto.DnsIpAddresses.ToArray()));

                // Throws so the join is never tried with DNS servers that cannot resolve the
                // directory.
                if (!DnsResolve(directoryName, domainJoinDto.DnsIpAddresses))
                {
                    throw new InvalidDataException(
                        string.Format(
                            "{0} domain could not be resolved with {1} dns address.",
                            directoryName,
                            string.Join(",", domainJoinDto.DnsIpAddresses.ToArray())));
                }
                else
                {
                    log.DebugFormat(
                        "The provided directory name got resolved with provided dns address. {0}",
                        string.Join(",", domainJoinDto.DnsIpAddresses.ToArray()));
                }
            }
        }

        /// <summary>
        ///     Resolves the specified domain name.
        /// Tries up to three fresh resolver queries against the system DNS. Returns true as soon as
        /// any address comes back.
        /// </summary>
        /// <param name="hostName">The host name.</param>
        /// <returns>
        ///     <c>true</c> if resolved, <c>false</c> otherwise.
        /// </returns>
        public bool DnsResolve(string hostName)
        {
            log.DebugFormat("Resolving the directory {0}", hostName);
            bool resolved = false;
            // Up to three lookups, each with a new Resolver on its default servers. The first
            // non-empty address list ends the loop.
            for (int resolveLoop = 0; resolveLoop < 3;
                 resolveLoop++)
            {
                var resolver = new Resolver();
                if (resolver.Resolve(hostName).AddressList.Length != 0)
                {
                    resolved = true;
                    break;
                }
            }

            log.DebugFormat("Resolving returned: {0}", resolved);
            return resolved;
        }

        /// <summary>
        ///     Rolls back the computer name and the modified adapter settings if necessary.
        /// The computer name is restored first and independently of DNS. A failed rename is only
        /// logged, so DNS can still be rolled back.
        /// </summary>
        /// <param name="domainJoinMemento">The domain join memento.</param>
        public void RollBackIfNecessary(IDomainJoinMemento domainJoinMemento)
        {
            log.Info("Rolling back DNS server settings if necessary. ");

            // The computer name is restored first, whatever the DNS flags say. A failed rename is
            // only logged.
            if (domainJoinMemento.RequireComputerNameRollback && !RenameComputer(domainJoinMemento.ComputerName))
            {
                log.InfoFormat("Failed to rename computer to {0} during rollback", domainJoinMemento.ComputerName);
            }

            // Specific Rollback. for the updated network adapter to the original.
            if (!domainJoinMemento.RequireDnsIpAddressesRollback)
            {
                log.Debug("Roll back not required ");
                return;
            }

            // only if the ip address of the domain was explicitly provided as part of arguments with a correct domain name we should rollback.
            // If the name resolved with the original settings, the adapters were never changed in
            // the join path, so there is nothing to restore.
            if (domainJoinMemento.DirectoryNameAutoResolved)
            {
                log.Debug("Roll back not required ");
                return;
            }

            log.DebugFormat("Rolling back adapter settings that was modified. {0}", domainJoinMemento.AdapterToRollback);
            // Null makes SetDnsServerAdresses restore the captured configuration.
            // AdapterToRollback must be set whenever RequireDnsIpAddressesRollback is.
            SetDnsServerAdresses(domainJoinMemento.AdapterToRollback, null);

            log.Debug("Done rolling back.");
        }

        /// <summary>
        /// Renames the computer.
        /// Sets the physical DNS hostname, which also sets the NetBIOS name. The new name takes
        /// effect only after a reboot. Returns false if the API call fails.
        /// </summary>
        /// <param name="desiredComputerName">Name of the desired computer.</param>
        public bool RenameComputer(string desiredComputerName)
        {
            log.InfoFormat("Renaming computer to {0}", desiredComputerName);
            // ComputerNamePhysicalDnsHostname sets the DNS host name and the NetBIOS name derived
            // from it; the change applies after restart.
            return SetComputerNameEx(ComputerNameFormatEnum.ComputerNamePhysicalDnsHostname, desiredComputerName);
        }

        private enum ComputerNameFormatEnum
        {
            /// <summary>
            /// The order matters: SetComputerNameEx reads this as the COMPUTER_NAME_FORMAT ordinal, so
            /// ComputerNamePhysicalDnsHostname must stay at 5.
            /// </summary>
            ComputerNameNetBIOS = 0,
            ComputerNameDnsHostname = 1,
            ComputerNameDnsDomain = 2,
            ComputerNameDnsFullyQualified = 3,
            ComputerNamePhysicalNetBIOS = 4,
            ComputerNamePhysicalDnsHostname = 5,
            ComputerNamePhysicalDnsDomain = 6,
            ComputerNamePhysicalDnsFullyQualified = 7
        }

        [Flags]
        private enum JoinOptions
        {
            /// <summary>
            /// Values must match the netapi32 NETSETUP flags; NetJoinDomain receives their OR as
            /// one integer.
            /// </summary>
            NetsetupJoinDomain = 0x1,
            NetsetupAcctCreate = 0x2,
            NetsetupAcctDelete = 0x4,
            NetsetupWin9XUpgrade = 0x10,
            NetsetupDomainJoinIfJoined = 0x20,
            NetsetupJoinUnsecure = 0x40,
            NetsetupMachinePwdPassed = 0x80,
            NetsetupJoinWithNewName = 0x400,
            NetsetupJoinReadonly = 0x800,
            NetsetupDeferSpnSet = 0x100
        }

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibraryEx(string lpLibFileName, IntPtr hReservedNull, LoadLibraryFlags dwFlags);

        /// <summary>
        ///     Tries to use the NetJoinDomain function to join machine to the domain provided.
        /// Returns the last NetJoinDomain status, where zero means joined. Only
        /// ERROR_NO_SUCH_DOMAIN (0x54B) is retried with a 500 ms pause, and there are at most three
        /// calls. Any other non-zero code still loops, but without a pause.
        /// </summary>
        /// <param name="localServerName">The name of the server. Normally its local machine name</param>
        /// <param name="domainToJoin">The name of the domain.</param>
        /// <param name="accountOrganizationalUnit">The account ou.</param>
        /// <param name="password">The password.</param>
        /// <returns>
        ///     a populated list of REturns error code which corresponds to:
        ///     http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382%28v=vs.85%29.aspx
        /// </returns>
        public uint DomainJoinWithMachineAccount(string localServerName, string domainToJoin, string accountOrganizationalUnit, string password)
        {
            // While the NetJoinDomain method internally will automatically attempt to resolve
            // its P/Invoke dependencies by searching in the System32 directory,
            // several security updates have prevented this.
            //
            // The workaround is to preload netapi32.dll by making an alternative call to
            // LoadLibraryEx to tell the Operating System to prioritize searching
            // in the System32 directory.
            //
            // This ensures when NetJoinDomain is called, it will load the library from memory.
            // See https://github.com/OpenCover/opencover/issues/376 for more details.
            var libraryPtr = LoadLibraryEx(
                "netapi32.dll",
                IntPtr.Zero,
                LoadLibraryFlags.LOAD_LIBRARY_SEARCH_SYSTEM32);

            // A zero handle means the preload failed, so the method returns 1 before NetJoinDomain
            // is ever called. The caller treats that as a failed join and moves on to the
            // per-adapter retries, where the next call may load the library itself.
            if (libraryPtr == IntPtr.Zero)
            {
                // Returning a non-zero error code.
                // This allows upto a single retry to accomplish
                // NetJoinDomain's call being the one to initially load.
                return 1;
            }


            // The status starts as non-zero so that it reads as a failure if no call returns zero.
            uint exitStatus = 1;
            // Any nonzero result is retried, up to three calls in total. Only codes in this set
            // add a pause before the next call.
            var retryExitCodes = new HashSet<uint>
            {
                // ERROR_NO_SUCH_DOMAIN = 0x0000054B (1355)
                0x54B
            };

            // With three attempts and a 500 ms pause, a domain that keeps being missing adds about
            // one second of waiting per call. The caller may make this call once per adapter, so
            // the delay grows with the adapter count.
            for (int retryCount = 0; retryCount < 3; retryCount++)
            {
                // JoinOptions.NetSetupJoinDomain - Join a domain. If this value is not specified, the join is a computer name join.
                // JoinOptions.NetSetupAcctDelete - Delete the computer account if the join fails.
                // JoinOptions.NetSetupDomainJoinIfJoined - Join even if the computer is already joined.
                // JoinOptions.NetSetupJoinUnsecure - Perform an unsecured join.
                // JoinOptions.NetSetupMachinePwdPassed - Machine password is passed in lpPassword.
                //
                // JoinOptions.NetSetupJoinWithNewName - Rename the machine as part of the machine join.
                // JoinOptions.NetSetupJoinReadonly - Perform a read-only computer account reuse join.
                // JoinOptions.NetSetupDeferSpnSet - Set SPNs later
                //
                // lpAccount is null because NetsetupMachinePwdPassed with NetsetupJoinUnsecure
                // makes the password the machine account's own password. The combined flags are
                // 0x1|0x4|0x20|0x40|0x80|0x100|0x400|0x800 = 0xDE5.
                exitStatus = NetJoinDomain(localServerName, domainToJoin, accountOrganizationalUnit, null, password,
                    JoinOptions.NetsetupJoinDomain | JoinOptions.NetsetupAcctDelete |
                    JoinOptions.NetsetupDomainJoinIfJoined | JoinOptions.NetsetupJoinUnsecure |
                    JoinOptions.NetsetupMachinePwdPassed | JoinOptions.NetsetupJoinWithNewName |
                    JoinOptions.NetsetupJoinReadonly | JoinOptions.NetsetupDeferSpnSet);

                log.Info("NetJoinDomain returned " + exitStatus);
                if (exitStatus == 0u)
                {
                    break;
                }
                else
                {
                    // Inside the loop retryCount is always below 3, so only the status decides
                    // whether to pause. There is also a pause after the third failed attempt, just
                    // before the loop ends.
                    if (retryExitCodes.Contains(exitStatus) && retryCount < 3)
                    {
                        log.InfoFormat(
                            "NetJoinDomain failed. Will retry after {0} ms. Attempt={1}",
                            RetryTimeoutMilliseconds,
                            retryCount);
                        Thread.Sleep(TimeSpan.FromMilliseconds(RetryTimeoutMilliseconds));
                    }
                }
            }

            // After three failures this is the code of the last call.
            return exitStatus;
        }

        [Flags]
        private enum LoadLibraryFlags : uint
        {
            LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800
        }

		/// <summary>
		/// Returns true only if the name's A records include the DNS server's own address. A domain
		/// name resolves to its controllers, so a match shows this server answers for the domain.
		/// An empty answer returns false.
		/// </summary>
		public bool ResolveHostEntry(string hostName, string dnsIpAddress, TransportType transportType = TransportType.Udp)
		{
			log.DebugFormat("Communication protocol used to retrieve dns ip addresses : {0}.", transportType);
			Resolver resolver = new Resolver(dnsIpAddress) { TransportType = transportType };
			var entry = resolver.GetHostEntry(hostName);

			if (entry.AddressList.Length != 0)
			{
				// incase any of the retvals match the dnsIpAddress we are ok.
				var ipAddressList = entry.AddressList.Select(ip => ip.ToString()).ToArray();
				log.DebugFormat("Dnsresolve returned dns addresses = {0}", string.Join(",", ipAddressList));
				if (ipAddressList.Any(a => string.Equals(a, dnsIpAddress, StringComparison.OrdinalIgnoreCase)))
				{
					log.DebugFormat("Found dnsIpaddress {0} in returned list of dns ip addresses.", dnsIpAddress);
					return true;
				}
			}

			return false;
		}

        /// <summary>
        /// Resolves the specified domain name with the specified dns ipAddress.
        /// Tries each server in order until one passes ResolveHostEntry. Each server gets three
        /// rounds of UDP then TCP, so a server that never answers costs up to six queries.
        /// </summary>
        /// <param name="hostName">The host name.</param>
        /// <param name="dnsIpAddresses">The Dns Ip Addresses of the dns servers.</param>
        /// <returns>
        ///   <c>true</c> if resolved; otherwise, <c>false</c>.
        /// </returns>
        public bool DnsResolve(string hostName, IEnumerable<string> dnsIpAddresses)
        {
            var status = false;

            log.DebugFormat("Resolving the directory {0} with {1}", hostName, string.Join(",", dnsIpAddresses.ToArray()));

            // Servers are tried in order until one passes; an empty list returns false.
            foreach (var dnsIpAddress in dnsIpAddresses)
            {
                // If one of the dns address resolved hostname, then stop this process and domain join the instance.
                if (status)
                    break;

                // Try both TransportType Udp and Tcp, and retry three times for each type.
                for (var i = 0; i < 3; i++)
                {
                    status = ResolveHostEntry(hostName, dnsIpAddress);

                    if (status)
                        break;

                    status = ResolveHostEntry(hostName, dnsIpAddress, TransportType.Tcp);

					if (status)
						break;

					log.DebugFormat("Didn't find dnsIpaddress {0} in returned list of dns ip addresses.", dnsIpAddress);
                }
            }
            log.DebugFormat("Resolving the directory returned : {0}", status);
            return status;
        }
    }
}
