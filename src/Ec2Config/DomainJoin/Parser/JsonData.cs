using System;
using Newtonsoft.Json;

namespace Ec2Config.DomainJoin.Parser
{
    // This is JSON data - don't change names or rename names for serializer.
    /// <summary>
    /// Deserialized by Newtonsoft.Json, so property names must match the JSON keys exactly;
    /// renaming one silently leaves it null.
    /// </summary>
    public class JsonData
    {
        // JSON string names
        public string ComputerName { get; set; }
        public String DirectoryId { get; set; }
        public String DirectoryName { get; set; }
        public String DirectoryOU { get; set; }
        /// <summary>
        /// Left null when the key is absent from the JSON.
        /// </summary>
        public String[] DnsIpAddresses { get; set; }
        public string AWSAccessKeyId { get; set; }
        /// <summary>
        /// Holds a credential; keep it out of logs.
        /// </summary>
        public string AWSSecretKeyId { get; set; }
        public string AWSSessionToken { get; set; }
    }
}
