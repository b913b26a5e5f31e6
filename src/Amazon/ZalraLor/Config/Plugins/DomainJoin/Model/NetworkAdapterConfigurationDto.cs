using System.Collections.Generic;
using System.Linq;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Model
{
    /// <summary>
    /// Snapshot of one adapter's DNS settings, kept so changes to it can be restored.
    /// </summary>
    public class NetworkAdapterConfigurationDto
    {
        /// <summary>
        /// The unique ID of the network controller, e.g., {XXXXX-XXX-}
        /// </summary>
        public string NetworkAdapterGuid { get; set; }

        /// <summary>
        /// e.g., Local Area Connection 3, usually the PnP device name
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Is DHCP enabled
        /// </summary>
        public bool ObtainDnsServerAddressAutomatically { get; set; }

        /// <summary>
        /// null if no DNS servers are set for this network adapter
        /// </summary>
        public IEnumerable<string> DnsIpAddress { get; set; }

        /// <summary>
        /// Printed by ToString with the other fields.
        /// </summary>
        public bool IpEnabled { get; set; }

        public override string ToString()
        {
            // A null DnsIpAddress prints as empty, so "no servers set" and "empty list" print the
            // same.
            return string.Format("NetworkAdapterGuid: {0}, Caption: {1}, ObtainDnsServerAddressAutomatically: {2}, DnsIpAddress: {3}, IpEnabled: {4}",
                NetworkAdapterGuid, Caption, ObtainDnsServerAddressAutomatically, DnsIpAddress == null ? string.Empty : string.Join(",", DnsIpAddress.ToArray()), IpEnabled);
        }
    }
}
