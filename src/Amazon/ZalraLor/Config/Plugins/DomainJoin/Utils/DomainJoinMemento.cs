using System.Collections.Generic;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    /// <summary>
    ///     Represents the data that needs to be reset in the rollback step.
    /// Holds the state saved before changes, plus flags saying which changes must be undone if the
    /// join fails.
    /// </summary>
    public class DomainJoinMemento : IDomainJoinMemento
    {
        /// <summary>
        /// A fresh memento records no change. The helper fills AdapterToRollback and
        /// DirectoryNameAutoResolved as it works. NetworkAdapters must be set before
        /// EvaluateNetworkAdaptersAndDomainJoin, which rejects null.
        /// </summary>
        public DomainJoinMemento()
        {
            // Both flags start false, so RollBackIfNecessary changes nothing unless the caller
            // sets them after making a change.
            RequireDnsIpAddressesRollback = false;
            RequireComputerNameRollback = false;
        }

        /// <summary>
        ///     Adapter That needs rollback.
        /// </summary>
        public NetworkAdapterConfigurationDto AdapterToRollback { get; set; }

        public string CaptionOfNetworkAdapterModified { get; set; }

        /// <summary>
        ///     Gets or sets a bool that indicates whether the directory name resolved with the default nic settings.
        /// </summary>
        public bool DirectoryNameAutoResolved { get; set; }

        /// <summary>
        ///     Gets or sets the name of the domain.
        /// </summary>
        /// <value>
        ///     The name of the domain.
        /// </value>
        public string DomainName { get; set; }

        /// <summary>
        ///     Gets or sets the name of the computer.
        /// </summary>
        /// <value>
        ///     The name of the computer.
        /// </value>
        public string ComputerName { get; set; }

        /// <summary>
        ///     Gets or sets the network adapters.
        /// </summary>
        /// <value>
        ///     The network adapters.
        /// </value>
        public IDictionary<string, NetworkAdapterConfigurationDto> NetworkAdapters { get; set; }

        /// <summary>
        ///     Gets or sets wheter DnsIpAddress Roll back is required
        /// This flag is set before we start modifying the DNS
        /// entries of network adapters
        /// </summary>
        public bool RequireDnsIpAddressesRollback { get; set; }

        /// <summary>
        ///     Gets or sets wheter ComputerName Roll back is required
        /// Set only after a rename has succeeded; rollback then restores ComputerName.
        /// </summary>
        public bool RequireComputerNameRollback { get; set; }
    }
}
