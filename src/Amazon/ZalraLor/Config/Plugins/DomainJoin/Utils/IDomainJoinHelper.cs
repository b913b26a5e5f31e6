/*
 * Machine-side operations the plugin depends on: DNS checks, renaming, reading the current name,
 * domain and adapters, password generation, network checks, the domain join and rollback.
 * Ec2SDomainJoin calls them in the order of its join sequence.
 */
using Ec2Config.DomainJoin.Parser;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils
{
    using System.Collections.Generic;
    using Model;

    public interface IDomainJoinHelper
    {
        bool DnsResolve(string hostName);
        bool DnsResolve(string hostName, IEnumerable<string> dnsIpAddresses);
        uint DomainJoinWithMachineAccount(string localServerName, string domainToJoin, string accountOrganizationalUnit, string password);
        void EvaluateNetworkAdaptersAndDomainJoin(DomainJoinDto domainJoinDto, IDomainJoinMemento memento, string desiredComputerName, string accountCreationPassword);
        void EvaluateNetworkEnvironment(DomainJoinDto domainJoinDto, IDomainJoinMemento memento);
        string GeneratePassword();
        string GetCurrentComputerName();
        string GetCurrentDomainName();
        IDictionary<string, NetworkAdapterConfigurationDto> GetNetworkAdapters();
        bool ObtainDnsServerAddressAutomatically(string adapterGuid);
        /// <summary>
        /// Restores whatever the memento's Require flags mark as changed.
        /// </summary>
        void RollBackIfNecessary(IDomainJoinMemento domainJoinMemento);
        bool RenameComputer(string desiredComputerName);
    }
}
