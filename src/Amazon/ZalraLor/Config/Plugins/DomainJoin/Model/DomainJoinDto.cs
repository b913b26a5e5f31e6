using System.Collections.Generic;
using System.Linq;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Model
{
    /// <summary>
    ///     Encapsulates the configuration of a network adapter.
    /// </summary>
    public class NetworkAdapterConfigurationDto
    {
        /// <summary>
        /// Matches the WMI SettingID of the adapter; SetDnsServerAdresses finds the adapter by this
        /// value, ignoring case.
        /// </summary>
        public string NetworkAdapterGuid { get; set; }

        /// <summary>
        /// GetNetworkAdapters keys its dictionary by this caption, so when two adapters share a
        /// caption only the first one found is kept.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [obtain DNS server address automatically].
        /// </summary>
        /// <value><c>true</c> if [obtain DNS server address automatically]; otherwise, <c>false</c>.</value>
        public bool ObtainDnsServerAddressAutomatically { get; set; }

        /// <summary>
        ///     Gets or sets the name of the DNS IP address.
        /// </summary>
        /// <value>The name of the DNS IP address.</value>
        public IEnumerable<string> DnsIpAddress { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [IP enabled].
        /// </summary>
        /// <value><c>true</c> if [IP enabled]; otherwise, <c>false</c>.</value>
        public bool IpEnabled { get; set; }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // DnsIpAddress must not be null here. GetNetworkAdapters always fills it, with an
            // empty list when WMI reports no servers.
            return string.Format(
                "NetworkAdapterGuid: {0}, Caption: {1}, ObtainDnsServerAddressAutomatically: {2}, DnsIpAddress: {3}, IpEnabled: {4}",
                NetworkAdapterGuid, Caption, ObtainDnsServerAddressAutomatically, string.Join(",", DnsIpAddress.ToArray()),
                IpEnabled);
        }
    }

    /// <summary>
    ///     Encapsulates the domain join details.
    /// </summary>
    public class DomainJoinDto
    {
        /// <summary>
        ///     Gets or sets the name of the desired computer.
        /// </summary>
        /// <value>The name of the desired computer.</value>
        [JsonProperty("computerName", Required = Required.Default)]
        public string DesiredComputerName { get; set; }

        /// <summary>
        ///     Gets or sets the name of the desired directory id.
        /// </summary>
        /// <value>The name of the desired directory id.</value>
        [JsonProperty("directoryId", Required = Required.Default)]
        public string DesiredDirectoryId { get; set; }

        /// <summary>
        ///     Gets or sets the name of the desired directory.
        /// </summary>
        /// <value>The name of the desired directory.</value>
        [JsonProperty("directoryName", Required = Required.Always)]
        public string DesiredDirectoryName { get; set; }

        /// <summary>
        ///     Gets or sets the desired directory ou.
        /// </summary>
        /// <value>The name of the ou.</value>
        [JsonProperty("directoryOU", Required = Required.Default)]
        public string DesiredDirectoryOu { get; set; }

        /// <summary>
        ///     Gets or sets the name of the ip addresses.
        /// </summary>
        /// <value>The name of the ip addresses.</value>
        [JsonProperty("dnsIpAddresses", Required = Required.Default)]
        public List<string> DnsIpAddresses { get; set; }

        /// <summary>
        ///     Validates the this object instance.
        /// </summary>
        public void Validate()
        {
            // Required.Always already makes JSON deserialization demand directoryName. This check
            // also rejects an empty or whitespace value, which the command line gives when the
            // option is left out.
            Guard.AgainstEmptyOrWhiteSpace(DesiredDirectoryName, "directoryName");

            // directoryId is only Required.Default for JSON, so a missing id gets through
            // deserialization and is caught only here.
            Guard.AgainstEmptyOrWhiteSpace(DesiredDirectoryId, "directoryId");
        }
    }
}
