// The stand-ins of stubs/run-env.sh, started once for the tests with their own ports, store and DNS
// servers: dnsmasq on 127.0.0.12 (A and SRV records of corp.example.com) and on 127.0.0.13 (A only),
// the directory service stand-in on a free port, and copies of the built program pointed at it.
// Each run of the program gets a fresh registry store and log folder, and runs as
// `unshare -m -u`: /etc/resolv.conf is bound to a file of the test's (so the program's default DNS
// lookups stay on loopback) and the NIS domain name is the one the test gives.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DomainJoin.Tests
{
    /// <summary>
    /// Ties the collection name used by [Collection] to the StandIns fixture type.
    /// </summary>
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// Owns the DNS servers, the directory service and the temp folder, and removes them all in
    /// Dispose.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string DirectoryId = "d-1234567890";
        public const string DirectoryName = "corp.example.com";
        public const string Join = "--directory-id " + DirectoryId + " --directory-name " + DirectoryName;
        public const string KeyId = "AKIADOMAINJOINTESTS1";
        public const string SecretKey = "tests/secret/key/that/is/not/a/real/one";
        public const string ComputerNameKey = @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName";

        /// <summary>
        /// Every process that Start launches, so Dispose can kill it.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Filled by the output handler of the directory service on another thread, so every read
        /// and write locks it.
        /// </summary>
        private readonly List<string> serverLines = new List<string>();
        /// <summary>
        /// Bumped with Interlocked; it numbers each run's folder and its seeded computer name.
        /// </summary>
        private int runs;

        public StandIns()
        {
            // A fresh temp root is named from the first eight hex characters of a GUID.
            Root = Path.Combine(Path.GetTempPath(), "domainjoin-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Root);
            var testDir = Path.GetDirectoryName(typeof(StandIns).Assembly.Location);
            // The test assembly sits in bin/<configuration>/<framework>, so the parent folder's
            // name is the build configuration, such as Debug. It is reused to find the program and
            // the directory service built the same way.
            var configuration = new DirectoryInfo(testDir).Parent.Name;
            RepoRoot = testDir;
            // Walks up from the test folder until a folder holds DomainJoin.slnx.
            while (!File.Exists(Path.Combine(RepoRoot, "DomainJoin.slnx")))
            {
                RepoRoot = Path.GetDirectoryName(RepoRoot);
            }
            Built = Path.Combine(RepoRoot, "src", "bin", configuration, "net48");
            // Writes a shared-credentials file with one profile named "tests", which Run selects
            // through AWS_PROFILE.
            File.WriteAllText(Path.Combine(Root, "credentials"),
                string.Format("[tests]\naws_access_key_id = {0}\naws_secret_access_key = {1}\n", KeyId, SecretKey));
            File.WriteAllText(Path.Combine(Root, "resolv-none"), "nameserver 127.0.0.1\n");
            File.WriteAllText(Path.Combine(Root, "resolv-dc"), "nameserver 127.0.0.12\n");
            try
            {
                Dns("127.0.0.12", "--host-record=corp.example.com,127.0.0.12", "--host-record=dc1.corp.example.com,127.0.0.12",
                    "--srv-host=_ldap._tcp.dc._msdcs.corp.example.com,dc1.corp.example.com,389");
                Dns("127.0.0.13", "--host-record=corp.example.com,127.0.0.13");
                Port = FreePort();
                // The service gets its port and an id=name pair that maps DirectoryId to
                // DirectoryName.
                var server = Start("mono", Quote(Path.Combine(RepoRoot, "stubs", "DirectoryService", "bin", configuration, "net48", "DirectoryService.exe"))
                    + " " + Port + " " + DirectoryId + "=" + DirectoryName);
                server.OutputDataReceived += (s, e) => { lock (serverLines) if (e.Data != null) serverLines.Add(e.Data); };
                server.BeginOutputReadLine();
                // Waits at most 100 × 100 ms = 10 s for the service's first output line.
                for (int i = 0; i < 100 && ServerLines(0).Count == 0; i++)
                {
                    Thread.Sleep(100);
                }
                // Setup fails if dnsmasq or the service has already exited, or if no line starting
                // with "listening" arrived.
                Assert.True(processes.All(p => !p.HasExited) && ServerLines(0).Any(l => l.StartsWith("listening")),
                    "dnsmasq or the directory service did not start (as root, ports 53 of 127.0.0.12/13 free?)");
                Exe = Install("program", "http://127.0.0.1:" + Port + "/");
            }
            catch
            {
                // A constructor that throws never hands out the fixture, so it disposes itself
                // here to kill started processes and delete Root before rethrowing.
                Dispose();
                throw;
            }
        }

        public string Root { get; }
        public string RepoRoot { get; }
        public string Built { get; }
        public int Port { get; }
        public string Exe { get; }

        /// <summary>Copies the built program (or only the named files) to a folder, DirectoryServiceUrl set to url.</summary>
        public string Install(string name, string url, params string[] only)
        {
            // With no names in only, every file is copied; otherwise only those file names are
            // copied. Existing files are overwritten.
            var dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(Built).Where(f => only.Length == 0 || only.Contains(Path.GetFileName(f))))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
            var config = Path.Combine(dir, "DomainJoin.exe.config");
            // Group 1 keeps the text up to the value's opening quote, and only the old URL is
            // replaced. DomainJoin.exe.config must be among the copied files, or reading it
            // throws.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config),
                "(<add key=\"DirectoryServiceUrl\" value=\")[^\"]*\"", "${1}" + url + "\""));
            return Path.Combine(dir, "DomainJoin.exe");
        }

        /// <summary>The directory service's lines from the given index on.</summary>
        public List<string> ServerLines(int from)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the handler
            // keeps adding lines.
            lock (serverLines)
            {
                return serverLines.Skip(from).ToList();
            }
        }

        /// <summary>
        /// Runs the program with a fresh store: the computer name and adapters whose DHCP DNS is dhcp
        /// (127.0.0.1 answers nothing).
        /// </summary>
        public Run Run(string args, string domain = "(none)", string resolv = "resolv-none", string dhcp = "127.0.0.1", string exe = null, int adapters = 1)
        {
            // The third call, for example, uses folder run3 and computer name HOST3.
            var dir = Path.Combine(Root, "run" + Interlocked.Increment(ref runs));
            var run = new Run { Store = Path.Combine(dir, "registry"), LogDir = Path.Combine(dir, "logs"), OriginalName = "HOST" + runs };
            Seed(run.Store, run.OriginalName, dhcp, adapters);
            // The line count before the run lets only the lines this run produced go into
            // run.Server.
            var serverFrom = ServerLines(0).Count;
            // sh -c sets $0 to the resolv file and $1 to the domain. After shift, "$@" is the
            // program path followed by args, which stay unquoted so they split into separate
            // words.
            var script = "mount --bind \"$0\" /etc/resolv.conf && domainname \"$1\" && shift && exec mono \"$@\"";
            // unshare -m gives the bind mount its own mount namespace, and -u gives domainname its
            // own UTS namespace, so neither change reaches the host.
            var startInfo = new ProcessStartInfo("unshare", string.Format("-m -u sh -c '{0}' {1} {2} {3} {4}",
                script, Quote(Path.Combine(Root, resolv)), Quote(domain), Quote(exe ?? Exe), args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var env = startInfo.EnvironmentVariables;
            // The keys are copied to a list first because the dictionary can't be changed while it
            // is enumerated. AWS_ and proxy variables from the test's own environment are dropped
            // so they can't affect the run.
            foreach (var name in env.Keys.Cast<string>().ToList())
            {
                if (name.StartsWith("AWS_") || name.ToLowerInvariant().EndsWith("_proxy"))
                {
                    env.Remove(name);
                }
            }
            var winapi = Path.Combine(RepoRoot, "stubs", "winapi", "bin");
            // Mono keeps its registry under MONO_REGISTRY_PATH, so the program reads and writes
            // this run's seeded store. LD_PRELOAD loads the netapi32 library from the winapi
            // folder into mono, and the stubs/bin folder comes first on PATH.
            env["MONO_REGISTRY_PATH"] = run.Store;
            env["LD_PRELOAD"] = Path.Combine(winapi, "libnetapi32.so");
            env["LD_LIBRARY_PATH"] = winapi;
            env["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + ":" + env["PATH"];
            env["LOG_DIR"] = run.LogDir;
            env["AWS_SHARED_CREDENTIALS_FILE"] = Path.Combine(Root, "credentials");
            env["AWS_PROFILE"] = "tests";
            using (var process = Process.Start(startInfo))
            {
                // Both streams are drained asynchronously before waiting, so a full pipe can't
                // block the child while the test waits on it.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                // Runs longer than 60 s are killed and reported as a TimeoutException.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("DomainJoin.exe " + args);
                }
                // The untimed wait also lets the redirected output reach its end before the
                // results are read.
                process.WaitForExit();
                run.ExitCode = process.ExitCode;
                run.Output = stdout.Result + stderr.Result;
            }
            Thread.Sleep(100); // lets the last server line arrive
            run.Server = ServerLines(serverFrom);
            return run;
        }

        /// <summary>Writes a registry store in Mono's format, as stubs/run-env.sh does.</summary>
        public static void Seed(string store, string computerName, string dhcp, int adapters = 1)
        {
            // Writes the computer name, then one adapter key per index. Adapter i has caption
            // "Ethernet i", Index i, DHCP DNS set to dhcp and an empty NameServer.
            WriteKey(store, ComputerNameKey, "<value name=\"ComputerName\" type=\"string\">" + computerName + "</value>");
            for (int i = 1; i <= adapters; i++)
            {
                WriteKey(store, AdapterKey(i),
                    "<value name=\"Caption\" type=\"string\">Ethernet " + i + "</value><value name=\"Index\" type=\"int\">" + i + "</value>" +
                    "<value name=\"IPEnabled\" type=\"int\">1</value><value name=\"NetConnectionStatus\" type=\"int\">2</value>" +
                    "<value name=\"DhcpNameServer\" type=\"string\">" + dhcp + "</value><value name=\"NameServer\" type=\"string\"/>");
            }
        }

        public static string AdapterGuid(int i)
        {
            // i becomes the last hex digit, for example 2 gives ...5F62}. Only a single digit
            // keeps the last group at twelve characters.
            return "{5A1C0E27-3F4B-4C2D-9E8A-1B2C3D4E5F6" + i + "}";
        }

        public static string AdapterKey(int i)
        {
            return @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + AdapterGuid(i);
        }

        /// <summary>A string value of an HKLM key in a store, or null.</summary>
        public static string Value(string store, string key, string name)
        {
            // Returns null when the key file or the value is missing. A self-closing value such as
            // <value name="NameServer" type="string"/> leaves group 1 unmatched, so its Value is
            // "".
            var file = Path.Combine(KeyDir(store, key), "values.xml");
            var m = Regex.Match(File.Exists(file) ? File.ReadAllText(file) : string.Empty,
                "<value name=\"" + name + "\"\\s+type=\"string\"(?:/>|>([^<]*)</value>)");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static string Quote(string arg)
        {
            // Escapes backslashes first, then double quotes, and wraps the result in double
            // quotes.
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port. The listener is stopped so the
            // directory service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException for a process that has already ended, and
            // Dispose still runs for each one.
            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                    // already ended
                }
                process.Dispose();
            }
            processes.Clear();
            try
            {
                // An IOException while deleting Root is ignored, so disposal still completes.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private static string KeyDir(string store, string key)
        {
            // For example, SYSTEM\CurrentControlSet\... becomes
            // <store>/LocalMachine/system/currentcontrolset/....
            return Path.Combine(store, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
        }

        private static void WriteKey(string store, string key, string values)
        {
            Directory.CreateDirectory(KeyDir(store, key));
            // Each call replaces the key's whole values.xml.
            File.WriteAllText(Path.Combine(KeyDir(store, key), "values.xml"), "<values>" + values + "</values>");
        }

        private void Dns(string address, params string[] records)
        {
            // dnsmasq stays in the foreground so Kill ends it. It reads no config, upstream or
            // hosts files and binds only the given address. --local keeps names under
            // corp.example.com from being forwarded, so unknown ones get no answer.
            Start("dnsmasq", "--keep-in-foreground --conf-file=/dev/null --no-resolv --no-hosts --bind-interfaces --port=53 " +
                "--local=/corp.example.com/ --listen-address=" + address + " --pid-file=" + Quote(Path.Combine(Root, address + ".pid")) +
                " " + string.Join(" ", records));
        }

        private Process Start(string fileName, string arguments)
        {
            // Standard output is redirected, and the process is recorded for Dispose.
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            processes.Add(process);
            return process;
        }
    }

    /// <summary>One run of the program: its exit code, console output, server lines, store and log.</summary>
    public class Run
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        /// <summary>
        /// Holds only the directory service lines that arrived during this run.
        /// </summary>
        public List<string> Server { get; set; }
        public string Store { get; set; }
        public string LogDir { get; set; }
        public string OriginalName { get; set; }

        public string ComputerName => StandIns.Value(Store, StandIns.ComputerNameKey, "ComputerName");
        /// <summary>
        /// Reads only the first adapter, and gives null when the value is missing.
        /// </summary>
        public string NameServer => StandIns.Value(Store, StandIns.AdapterKey(1), "NameServer");

        public string Log
        {
            get
            {
                // Gives "" when the program wrote no log file.
                var file = Path.Combine(LogDir, "DomainJoin.log");
                return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
            }
        }
    }
}
