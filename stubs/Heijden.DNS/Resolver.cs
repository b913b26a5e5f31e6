// Stand-in for the Heijden.DNS library, which no package registry serves: only the members this
// program calls (DomainJoinHelper), written from those callers on top of the DnsClient package.
using System;
using System.Linq;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace Heijden.DNS
{
    /// <summary>
    /// Asks DNS servers for a name's A records: this machine's servers, or one given server.
    /// A query is sent over UDP only (no TCP fallback) or over TCP only, with no cache, a 1 second
    /// timeout and no retry, so a silent server costs about a second per query.
    /// </summary>
    public class Resolver
    {
        /// <summary>The DNS port.</summary>
        public const int DefaultPort = 53;

        private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(1);

        private readonly NameServer[] nameServers;

        /// <summary>
        /// A resolver that asks this machine's DNS servers (on Linux, those of /etc/resolv.conf),
        /// in their order. No public server is ever added when the machine has none.
        /// </summary>
        public Resolver()
        {
            try
            {
                nameServers = NameServer.ResolveNameServers(skipIPv6SiteLocal: true, fallbackToGooglePublicDns: false).ToArray();
            }
            catch (Exception)
            {
                // No readable configuration: no server to ask, so every answer is empty.
                nameServers = new NameServer[0];
            }
        }

        /// <summary>A resolver that asks only the DNS server at this IP address, on port 53.</summary>
        /// <exception cref="ArgumentException">The text is not an IP address.</exception>
        public Resolver(string dnsServer)
        {
            IPAddress address;
            if (!IPAddress.TryParse(dnsServer ?? string.Empty, out address))
            {
                throw new ArgumentException(string.Format("'{0}' is not an IP address of a DNS server.", dnsServer), "dnsServer");
            }

            nameServers = new[] { new NameServer(address, DefaultPort) };
        }

        /// <summary>
        /// How queries travel: TransportType.Tcp (or ConnectionOriented) sends them over TCP alone,
        /// anything else over UDP alone. Default Udp. This is System.Net.TransportType, on purpose:
        /// callers import both System.Net and Heijden.DNS, so an enum of that name here would make
        /// their "TransportType" ambiguous.
        /// </summary>
        public TransportType TransportType { get; set; } = TransportType.Udp;

        /// <summary>
        /// The name's IPv4 addresses (A records, following any CNAME). The address list is empty
        /// when no server has them or none answers; that is never an exception.
        /// </summary>
        public IPHostEntry Resolve(string hostName)
        {
            if (hostName == null)
            {
                throw new ArgumentNullException("hostName");
            }

            var entry = new IPHostEntry { HostName = hostName, Aliases = new string[0], AddressList = new IPAddress[0] };
            if (nameServers.Length == 0)
            {
                return entry;
            }

            var options = new LookupClientOptions(nameServers)
            {
                UseCache = false,
                Timeout = QueryTimeout,
                Retries = 0,
                UseTcpFallback = false,
                UseTcpOnly = TransportType == TransportType.Tcp || TransportType == TransportType.ConnectionOriented,
                UseRandomNameServer = false,
                ThrowDnsErrors = false,
                ContinueOnDnsError = true,
                ContinueOnEmptyResponse = true
            };

            try
            {
                var response = new LookupClient(options).Query(hostName, QueryType.A);
                entry.AddressList = response.Answers.ARecords().Select(a => a.Address).Distinct().ToArray();
            }
            catch (Exception)
            {
                // Timeouts, refused connections, unreadable answers and names DNS cannot carry all
                // mean "no address".
            }

            return entry;
        }

        /// <summary>The same as <see cref="Resolve"/>.</summary>
        public IPHostEntry GetHostEntry(string hostName)
        {
            return Resolve(hostName);
        }
    }
}
