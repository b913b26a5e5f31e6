// The rules and error paths that the program's tasks rest on, through the built program.
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DomainJoin.Tests
{
    [Collection("stand-ins")]
    public class RuleTests
    {
        private readonly StandIns standIns;

        /// <summary>
        /// xUnit passes the shared collection fixture in through this constructor.
        /// </summary>
        public RuleTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void AdapterLoop_EachAdapterWhoseJoinFailsIsRestored()
        {
            // 127.0.0.13 resolves the directory but has no SRV record of a domain controller
            var run = standIns.Run(StandIns.Join + " --dns-addresses 127.0.0.13", adapters: 2);

            // Both adapters are checked, so a loop that restores only the first adapter would fail
            // this test.
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("status:Failed", run.Output);
            Assert.Contains("exitcode=1355 with updated settings on adapter: Ethernet 1", run.Log);
            Assert.Contains("exitcode=1355 with updated settings on adapter: Ethernet 2", run.Log);
            // Seed writes NameServer as an empty string value, so "" means it is back to its
            // seeded state, while null would mean the value is gone.
            Assert.Equal("", run.NameServer);
            Assert.Equal("", StandIns.Value(run.Store, StandIns.AdapterKey(2), "NameServer"));
        }

        [Fact]
        public void Resolution_ByDefaultSkipsTheGivenAddresses()
        {
            // the machine's DNS (resolv.conf) and the adapter's both answer for the directory
            var run = standIns.Run(StandIns.Join + " --dns-addresses 127.0.0.1", resolv: "resolv-dc", dhcp: "127.0.0.12");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("resolved with default nic settings", run.Log);
            Assert.Equal("", run.NameServer);
        }

        [Fact]
        public void Resolution_NeitherFailsBeforeTheAccountIsCreated()
        {
            var run = standIns.Run(StandIns.Join + " --dns-addresses 127.0.0.1");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("status:Failed", run.Output);
            Assert.Contains("Resolving the directory returned : False", run.Log);
            // No directory service line arrived during this run, so the program stopped before
            // sending any request.
            Assert.Empty(run.Server);
        }

        [Fact]
        public void Configuration_WithoutDirectoryIdFails()
        {
            // The directory id is omitted, so the program must report a failure and not a null
            // reference.
            var run = standIns.Run("--directory-name " + StandIns.DirectoryName);

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("status:Failed, code:0, message:Domain Join failed", run.Output);
            Assert.DoesNotContain("NullReferenceException", run.Output);
        }

        [Fact]
        public void Parser_ListsAndDefaults()
        {
            // One flag followed by two addresses must give a two-item list, and omitting the flag
            // must give null while the OU and computer name default to "".
            var lists = Configuration(standIns.Run(StandIns.Join + " --dns-addresses 127.0.0.12 127.0.0.13", domain: StandIns.DirectoryName));
            var defaults = Configuration(standIns.Run(StandIns.Join, domain: StandIns.DirectoryName));

            Assert.Equal(new[] { "127.0.0.12", "127.0.0.13" }, lists["dnsIpAddresses"].Values<string>());
            Assert.Equal(JTokenType.Null, defaults["dnsIpAddresses"].Type);
            Assert.Equal("", (string)defaults["directoryOU"]);
            Assert.Equal("", (string)defaults["computerName"]);
        }

        /// <summary>The configuration the plug-in logged it got from the parser.</summary>
        private static JObject Configuration(Run run)
        {
            // Single throws unless the log holds exactly one line with the marker, and everything
            // after the marker is parsed as one JSON object.
            const string marker = "got called with arguments : ";
            var line = run.Log.Split('\n').Single(l => l.Contains(marker));
            return JObject.Parse(line.Substring(line.IndexOf(marker) + marker.Length));
        }
    }
}
