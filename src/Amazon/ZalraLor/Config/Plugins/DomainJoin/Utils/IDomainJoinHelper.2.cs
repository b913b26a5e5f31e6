using System.Collections.Generic;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Model;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    /// <summary>
    /// Covers DNS checks, domain join, renaming and rollback so callers can substitute a test
    /// double.
    /// </summary>
    public interface IDomainJoinHelper
    {
        bool DnsResolve(string hostName);
        /// <summary>
        /// Same check as the one-argument overload, but limited to the given DNS servers.
        /// </summary>
        bool DnsResolve(string hostName, IEnumerable<string> dnsIpAddresses);
        uint DomainJoinWithMachineAccount(string localServerName, string domainToJoin, string accountOrganizationalUnit, string password);
        /// <summary>
        /// The memento records changed adapter and name state so RollBackIfNecessary can undo it.
        /// </summary>
        void EvaluateNetworkAdaptersAndDomainJoin(DomainJoinDto domainJoinDto, IDomainJoinMemento memento, string desiredComputerName, string accountCreationPassword);
        void EvaluateNetworkEnvironment(DomainJoinDto domainJoinDto, IDomainJoinMemento memento);
        string GeneratePassword();
        string GetCurrentComputerName();
        string GetCurrentDomainName();
        IDictionary<string, NetworkAdapterConfigurationDto> GetNetworkAdapters();
        bool ObtainDnsServerAddressAutomatically(string adapterGuid);
        void RollBackIfNecessary(IDomainJoinMemento domainJoinMemento);
        bool RenameComputer(string desiredComputerName);
    }
}
