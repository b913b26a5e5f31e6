using System.Collections.Generic;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Model
{
    /// <summary>
    ///     Encapsulates the domain join details.
    /// Bound from the plugin JSON; only directoryName is required by the serializer, while Validate
    /// also requires a non-blank directoryId.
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
        /// Credentials are used only when both the key and secret are non-empty; the session token
        /// is optional on top of them.
        /// </summary>
        [JsonProperty("awsAccessKeyId", Required = Required.AllowNull)]
        public string awsAccessKeyId { get; set; }

        [JsonProperty("awsSecretKeyId", Required = Required.AllowNull)]
        public string awsSecretKeyId { get; set; }

        [JsonProperty("awsSessionToken", Required = Required.AllowNull)]
        public string awsSessionToken { get; set; }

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
