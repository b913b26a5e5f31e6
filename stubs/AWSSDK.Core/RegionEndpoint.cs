// Stands in for Amazon.RegionEndpoint of the AWSSDK.Core package: a region by its system name.
namespace Amazon
{
    public class RegionEndpoint
    {
        private RegionEndpoint(string systemName)
        {
            SystemName = systemName;
        }

        public string SystemName { get; private set; }

        /// <summary>
        /// Never throws: an empty or unknown name gives an endpoint nothing can be reached at.
        /// </summary>
        public static RegionEndpoint GetBySystemName(string systemName)
        {
            return new RegionEndpoint((systemName ?? string.Empty).Trim().ToLowerInvariant());
        }

        /// <summary>
        /// The host of a service in this region, e.g. ds.us-east-1.amazonaws.com.
        /// </summary>
        public string GetServiceHost(string service)
        {
            return string.Format("{0}.{1}.amazonaws.com", service, SystemName);
        }
    }
}
