/*
 * Holds the domain join settings read from plugin JSON: computer name, directory ID and name, OU
 * and DNS server addresses. The deserializer treats every property as optional, so Validate
 * afterwards enforces the directory fields.
 */
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Model
{
    public class DomainJoinDtoLoggerModel
    {
        [JsonProperty("computerName", Required = Required.Default)]
        public string DesiredComputerName { get; set; }

        [JsonProperty("directoryId", Required = Required.Default)]
        public string DesiredDirectoryId { get; set; }

        [JsonProperty("directoryName", Required = Required.Default)]
        public string DesiredDirectoryName { get; set; }

        [JsonProperty("directoryOU", Required = Required.Default)]
        public string DesiredDirectoryOu { get; set; }

        [JsonProperty("dnsIpAddresses", Required = Required.Default)]
        public List<string> DnsIpAddresses { get; set; }

        /// <summary>
        /// Checks directoryName before directoryId with Guard, and each check rejects empty or
        /// whitespace values.
        /// </summary>
        public void Validate()
        {
            Guard.AgainstEmptyOrWhiteSpace(DesiredDirectoryName, "directoryName");
            Guard.AgainstEmptyOrWhiteSpace(DesiredDirectoryId, "directoryId");
        }
    }
}
