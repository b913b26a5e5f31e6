// One test per task of the program, each running the built program as a user runs it (the stop
// request as a host calls the plug-in).
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Amazon.ZalraLor.Config.Plugins.DomainJoin;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;
using Xunit;

namespace DomainJoin.Tests
{
    [Collection("stand-ins")]
    public class ProgramTests
    {
        private readonly StandIns standIns;

        public ProgramTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// The usage text comes with exit code 1, even when it was asked for.
        /// </summary>
        [Fact]
        public void HelpPrintsEveryOption()
        {
            var run = standIns.Run("--help");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Usage:", run.Output);
            foreach (var option in new[] { "working-directory", "document-id", "directory-id", "directory-name", "directory-ou",
                "instance-region", "dns-addresses", "proxy-address", "no-proxy", "set-hostname" })
            {
                Assert.Contains("--" + option, run.Output);
            }
            Assert.Contains("Set the directory OU.", run.Output);
        }

        /// <summary>
        /// Each command line is refused before anything changes: the output holds the error and the
        /// usage (checked through --set-hostname). The computer name is unchanged, NameServer stays
        /// empty and the directory service gets no request.
        /// </summary>
        [Theory]
        [InlineData("--bogus x " + StandIns.Join, "Option '--bogus' is not recognised.")]
        [InlineData(StandIns.Join + " --directory-ou", "Option '--directory-ou' needs a value.")]
        public void WrongCommandLinePrintsErrorAndUsage(string args, string error)
        {
            var run = standIns.Run(args);

            Assert.Equal(1, run.ExitCode);
            Assert.Contains(error, run.Output);
            Assert.Contains("--set-hostname", run.Output);
            Assert.Equal(run.OriginalName, run.ComputerName);
            Assert.Equal("", run.NameServer);
            Assert.Empty(run.Server);
        }

        [Fact]
        public void JoinCreatesAccountAndAsksForRestart()
        {
            var run = standIns.Run(StandIns.Join + " --directory-ou OU=Web,DC=corp,DC=example,DC=com --dns-addresses 127.0.0.12");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("status:PassedAndReboot", run.Output);
            Assert.Contains("restart requested", run.Output);
            Assert.Contains(run.Server, l => l.StartsWith("CreateComputer directory=" + StandIns.DirectoryId + " computer=" + run.OriginalName +
                " ou=OU=Web,DC=corp,DC=example,DC=com") && l.EndsWith("result=200 OK"));
            Assert.Contains("resolved with provided dns address", run.Log);
            // default join refused (DHCP DNS answers nothing), then the adapter joined with the given DNS and kept it
            Assert.Contains("Domain join didn't succeed with default nic settings", run.Log);
            Assert.Equal("127.0.0.12", run.NameServer);
            Assert.Equal(StandIns.DirectoryName, StandIns.Value(run.Store, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "SearchList"));
        }

        /// <summary>
        /// The first run renames to web01 and creates the account under the new name. The second
        /// run passes "bad name" as one quoted argument, and its space makes the rename fail with
        /// exit 1 and the name unchanged.
        /// </summary>
        [Fact]
        public void RenameSetsPendingNameOrFails()
        {
            var run = standIns.Run(StandIns.Join + " --set-hostname web01 --dns-addresses 127.0.0.12");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Domain join succeeded. computerName:web01", run.Output);
            Assert.Contains("renamed from " + run.OriginalName + " to web01 pending reboot", run.Output);
            Assert.Equal("web01", run.ComputerName);
            Assert.Contains(run.Server, l => l.Contains("computer=web01 ") && l.EndsWith("OK"));

            var refused = standIns.Run(StandIns.Join + " --set-hostname \"bad name\" --dns-addresses 127.0.0.12");

            Assert.Equal(1, refused.ExitCode);
            Assert.Contains("status:Failed", refused.Output);
            Assert.Contains("Failed to rename computer from " + refused.OriginalName + " to bad name", refused.Output);
            Assert.Equal(refused.OriginalName, refused.ComputerName);
        }

        /// <summary>
        /// The domain argument makes the machine already belong to the directory.
        /// </summary>
        [Fact]
        public void AlreadyJoinedCreatesNothing()
        {
            var run = standIns.Run(StandIns.Join, domain: StandIns.DirectoryName);

            Assert.Equal(0, run.ExitCode);
            // The comma rules out "status:PassedAndReboot", which also starts with
            // "status:Passed".
            Assert.Contains("status:Passed,", run.Output);
            Assert.Contains("already joined", run.Output);
            Assert.Empty(run.Server);
        }

        [Fact]
        public void FailureRollsBack()
        {
            var run = standIns.Run("--directory-id d-0000000000 --directory-name " + StandIns.DirectoryName + " --set-hostname web02 --dns-addresses 127.0.0.12");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("status:Failed", run.Output);
            Assert.Contains("ErrorCode:EntityDoesNotExistException", run.Output);
            Assert.Contains("StatusCode:BadRequest", run.Output);
            Assert.Contains(run.Server, l => l.Contains("computer=web02 ") && l.EndsWith("EntityDoesNotExistException"));
            Assert.Equal(run.OriginalName, run.ComputerName);
        }

        [Fact]
        public void ProfileKeysSignTheCallAndStayOutOfTheLog()
        {
            var run = standIns.Run(StandIns.Join + " --dns-addresses 127.0.0.12");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains(run.Server, l => l.Contains("accessKeyId=" + StandIns.KeyId + " "));
            Assert.Contains("Create computer account", run.Log);
            Assert.DoesNotContain(StandIns.KeyId, run.Log);
            Assert.DoesNotContain(StandIns.SecretKey, run.Log);
        }

        [Fact]
        public void ProxyCarriesTheDirectoryServiceCall()
        {
            var exe = standIns.Install("proxied", "http://directory.test:" + standIns.Port + "/");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string requestLine = null;
            var proxy = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var server = new TcpClient("127.0.0.1", standIns.Port))
                {
                    var head = new StringBuilder();
                    var fromClient = client.GetStream();
                    // Reads one byte at a time until the blank line that ends the request head, so
                    // the head can be recorded and passed on unchanged.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        head.Append((char)fromClient.ReadByte());
                    }
                    requestLine = head.ToString().Split('\r')[0];
                    var toServer = server.GetStream();
                    var bytes = Encoding.ASCII.GetBytes(head.ToString());
                    toServer.Write(bytes, 0, bytes.Length);
                    // The client-to-server copy runs in the background while this thread copies
                    // the answer back. The usings close both connections once the server side
                    // ends.
                    fromClient.CopyToAsync(toServer);
                    toServer.CopyTo(fromClient);
                }
            });
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var run = standIns.Run(StandIns.Join + " --dns-addresses 127.0.0.12 --proxy-address http://127.0.0.1:" + port, exe: exe);

                Assert.Contains("status:PassedAndReboot", run.Output);
                Assert.Equal("POST http://directory.test:" + standIns.Port + "/ HTTP/1.1", requestLine);
            }
            finally
            {
                // Stops the listener even when the run or an assertion fails.
                listener.Stop();
            }
        }

        /// <summary>
        /// Runs the already-joined case, which needs no join, only to check that the plug-in writes
        /// DomainJoin.log in the log directory.
        /// </summary>
        [Fact]
        public void PluginLogsIntoLogDir()
        {
            var run = standIns.Run(StandIns.Join, domain: StandIns.DirectoryName);

            Assert.True(File.Exists(Path.Combine(run.LogDir, "DomainJoin.log")));
            Assert.Contains("Domain join plugin got called with arguments", run.Log);
        }

        /// <summary>
        /// The hook signals Entered and then blocks on the stop policy's token for up to 10
        /// seconds. A hard stop cancels that token, so Apply returns Cancelled, rolls back, and
        /// never reaches CreateComputer.
        /// </summary>
        [Fact]
        public async Task HardStopDuringApplyCancelsAndRollsBack()
        {
            var helper = new HelperDouble();
            var policy = new PluginStopPolicy(LogFactory.GetLogger(typeof(ProgramTests)));
            helper.Evaluating = () =>
            {
                helper.Entered.Set();
                policy.Token.WaitHandle.WaitOne(10000);
            };
            var client = new DirectoryServiceDouble(HttpStatusCode.OK);
            using (var plugin = new Ec2SDomainJoin(helper, new DomainJoinMemento(), client, policy))
            {
                var apply = Task.Run(() => plugin.Apply(InProcess.Context(), InProcess.Args(StandIns.DirectoryId)));
                Assert.True(helper.Entered.WaitOne(10000));

                plugin.RequestStop(StopType.HardStop);

                Assert.Equal(ResultStatus.Cancelled, (await apply).Status);
                Assert.True(helper.RolledBack);
                Assert.Equal(0, client.Calls);
            }
        }

        [Fact]
        public void StartsFromTheExeAlone()
        {
            // Installs only the seven named files. The count of 7 shows that nothing else is in
            // the directory before the program runs from it.
            var exe = standIns.Install("alone", "http://127.0.0.1:" + standIns.Port + "/", "DomainJoin.exe", "DomainJoin.exe.config",
                "NLog.config", "NLog.dll", "DnsClient.dll", "System.Buffers.dll", "System.Management.dll");
            Assert.Equal(7, Directory.GetFiles(Path.GetDirectoryName(exe)).Length);

            Assert.Contains("--directory-name", standIns.Run("--help", exe: exe).Output);
            var run = standIns.Run(StandIns.Join + " --dns-addresses 127.0.0.12", exe: exe);
            Assert.Contains("status:PassedAndReboot", run.Output);
        }
    }
}
