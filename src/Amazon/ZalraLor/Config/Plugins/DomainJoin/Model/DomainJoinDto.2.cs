using System.Collections.Generic;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Model
{
    /// <summary>
    /// Bound from the plugin JSON; only directoryName is required by the serializer, while Validate
    /// also requires a non-blank directoryId.
    /// </summary>
    public class DomainJoinDto
    {
        [JsonProperty("computerName", Required = Required.Default)]
        public string DesiredComputerName { get; set; }

        [JsonProperty("directoryId", Required = Required.Default)]
        public string DesiredDirectoryId { get; set; }

        [JsonProperty("directoryName", Required = Required.Always)]
        public string DesiredDirectoryName { get; set; }

        [JsonProperty("directoryOU", Required = Required.Default)]
        public string DesiredDirectoryOu { get; set; }

        [JsonProperty("dnsIpAddresses", Required = Required.Default)]
        public List<string> DnsIpAddresses { get; set; }

        /// <summary>
        /// Credentials are used only when both the key and secret are non-empty; the session token
        /// is optional on top of them.
        /// </summary>
        [JsonProperty("awsAccessKeyId", Required = Required.AllowNull)]
        public string awsAccessKeyId { get; set; }

        [JsonProperty("awsSecretKeyId", Required = Required.AllowNull)]
        public string awsSecretKeyId { get; set; }

        [JsonProperty("awsSessionToken", Required = Required.AllowNull)]
        public string awsSessionToken { get; set; }

        public void Validate()
        {
            Guard.AgainstEmptyOrWhiteSpace(DesiredDirectoryName, "directoryName");
            Guard.AgainstEmptyOrWhiteSpace(DesiredDirectoryId, "directoryId");
        }
    }
}
