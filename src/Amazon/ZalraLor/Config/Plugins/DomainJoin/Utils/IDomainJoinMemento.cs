namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    using System.Collections.Generic;
    using Model;

    /// <summary>
    /// Holds the original domain, adapters and computer name, so a failed or cancelled join can be
    /// restored.
    /// Captures pre-join state; each Require flag tells rollback which saved value to restore.
    /// </summary>
    public interface IDomainJoinMemento
    {
        /// <summary>
        /// Adapter settings as they were before DNS changes, used when
        /// RequireDnsIpAddressesRollback is set.
        /// </summary>
        NetworkAdapterConfigurationDto AdapterToRollback { get; set; }
        string CaptionOfNetworkAdapterModified { get; set; }
        bool DirectoryNameAutoResolved { get; set; }
        string DomainName { get; set; }
        IDictionary<string, NetworkAdapterConfigurationDto> NetworkAdapters { get; set; }
        /// <summary>
        /// The plugin clears this once the domain join call returns.
        /// </summary>
        bool RequireDnsIpAddressesRollback { get; set; }

        // rename computer
        string ComputerName { get; set; }

        /// <summary>
        /// When true, rollback restores ComputerName.
        /// </summary>
        bool RequireComputerNameRollback { get; set; }

    }
}
