namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    using System.Collections.Generic;
    using Model;

    /// <summary>
    /// Holds the original domain, adapters and computer name, so a failed or cancelled join can be
    /// restored.
    /// </summary>
    public interface IDomainJoinMemento
    {
        NetworkAdapterConfigurationDto AdapterToRollback { get; set; }
        string CaptionOfNetworkAdapterModified { get; set; }
        bool DirectoryNameAutoResolved { get; set; }
        string DomainName { get; set; }
        IDictionary<string, NetworkAdapterConfigurationDto> NetworkAdapters { get; set; }
        /// <summary>
        /// The plugin clears this once the domain join call returns.
        /// </summary>
        bool RequireDnsIpAddressesRollback { get; set; }

        string ComputerName { get; set; }

        bool RequireComputerNameRollback { get; set; }

    }
}
