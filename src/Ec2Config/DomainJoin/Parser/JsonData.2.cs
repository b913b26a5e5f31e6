using Newtonsoft.Json;
namespace Ec2Config.DomainJoin.Parser
{
    /// <summary>
    /// Deserialized by Newtonsoft.Json, so property names must match the JSON keys exactly;
    /// renaming one silently leaves it null.
    /// </summary>
    public class JsonData
    {
        // JSON string names
        public string ComputerName { get; set; }
        public string DirectoryId { get; set; }
        public string DirectoryName { get; set; }
        public string DirectoryOU { get; set; }
        public string[] DnsIpAddresses { get; set; }
        public string AWSAccessKeyId { get; set; }
        /// <summary>
        /// Holds a credential; keep it out of logs.
        /// </summary>
        public string AWSSecretKeyId { get; set; }
        public string AWSSessionToken { get; set; }
    }
}
