using System.Collections;
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    /// <summary>
    /// Holds the state saved before changes, plus flags saying which changes must be undone if the
    /// join fails.
    /// </summary>
    public class DomainJoinMemento : IDomainJoinMemento
    {
        public DomainJoinMemento()
        {
            // Both flags start false so rollback does nothing until a change is actually made.
            RequireDnsIpAddressesRollback = false;
            RequireComputerNameRollback = false;
        }

        public NetworkAdapterConfigurationDto AdapterToRollback { get; set; }

        public string CaptionOfNetworkAdapterModified { get; set; }

        public bool DirectoryNameAutoResolved { get; set; }
        public string DomainName { get; set; }
        public string ComputerName { get; set; }

        public IDictionary<string,NetworkAdapterConfigurationDto> NetworkAdapters { get; set; }

        /// <summary>
        /// This flag is set before we start modifying the DNS
        /// entries of network adapters
        /// </summary>
        public bool RequireDnsIpAddressesRollback { get; set; }

        /// <summary>
        /// Set only after a rename has succeeded; rollback then restores ComputerName.
        /// </summary>
        public bool RequireComputerNameRollback { get; set; }
    }
}
