using System;

namespace Ec2Config.DomainJoin.Parser
{
    // This is JSON data - don't change names or rename names for serializer.
    public class JsonData
    {
        public String DirectoryId { get; set; }
        public String DirectoryName { get; set; }
        public String DirectoryOU { get; set; }
        /// <summary>
        /// Left null when the key is absent from the JSON.
        /// </summary>
        public String[] DnsIpAddresses { get; set; }
    }
}
