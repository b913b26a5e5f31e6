using System.Collections.Generic;
using System.Linq;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Model
{
    /// <summary>
    ///     Encapsulates the configuration of a network adapter.
    /// Snapshot of one adapter's DNS settings, kept so changes to it can be restored.
    /// </summary>
    public class NetworkAdapterConfigurationDto
    {
        /// <summary>
        /// The unique ID of the network controller, e.g., {XXXXX-XXX-}
        /// Matches the WMI SettingID of the adapter; SetDnsServerAdresses finds the adapter by this
        /// value, ignoring case.
        /// </summary>
        public string NetworkAdapterGuid { get; set; }

        /// <summary>
        /// e.g., Local Area Connection 3, usually the PnP device name
        /// GetNetworkAdapters keys its dictionary by this caption, so when two adapters share a
        /// caption only the first one found is kept.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Is DHCP enabled
        /// </summary>
        /// <value><c>true</c> if [obtain DNS server address automatically]; otherwise, <c>false</c>.</value>
        public bool ObtainDnsServerAddressAutomatically { get; set; }

        /// <summary>
        /// null if no DNS servers are set for this network adapter
        /// </summary>
        /// <value>The name of the DNS IP address.</value>
        public IEnumerable<string> DnsIpAddress { get; set; }

        /// <summary>
        /// Printed by ToString with the other fields.
        /// </summary>
        /// <value><c>true</c> if [IP enabled]; otherwise, <c>false</c>.</value>
        public bool IpEnabled { get; set; }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // GetNetworkAdapters always fills DnsIpAddress, with an
            // empty list when WMI reports no servers.
            // A null DnsIpAddress prints as empty, so "no servers set" and "empty list" print the
            // same.
            return string.Format("NetworkAdapterGuid: {0}, Caption: {1}, ObtainDnsServerAddressAutomatically: {2}, DnsIpAddress: {3}, IpEnabled: {4}",
                NetworkAdapterGuid, Caption, ObtainDnsServerAddressAutomatically, DnsIpAddress == null ? string.Empty : string.Join(",", DnsIpAddress.ToArray()), IpEnabled);
        }
    }
}
