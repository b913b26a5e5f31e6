// Stands in for the directory service's CreateComputer API (X-Amz-Target
// DirectoryService_20150416.CreateComputer): directories from the command line, computer accounts
// kept in memory, the service's checks and error codes. Usage: DirectoryService.exe PORT ID=DNSNAME...
// It serves HTTP/1.1 itself on a TcpListener bound to 127.0.0.1: Mono's HttpListener answers 400 to
// any Host other than its prefix's, and its wildcard prefixes bind every address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DirectoryService
{
    public static class Program
    {
        private static readonly Dictionary<string, string> directories = new Dictionary<string, string>();
        private static readonly Dictionary<string, HashSet<string>> computers = new Dictionary<string, HashSet<string>>();
        private static readonly Random random = new Random();
        private static readonly string domainSid = string.Format("S-1-5-21-{0}-{1}-{2}", random.Next(), random.Next(), random.Next());
        private static int nextRid = 1104;

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port) || args.Skip(1).Any(a => a.IndexOf('=') < 1))
            {
                Console.Error.WriteLine("usage: DirectoryService.exe PORT ID=DNSNAME [ID=DNSNAME ...]");
                return 2;
            }
            foreach (var arg in args.Skip(1))
            {
                var id = arg.Substring(0, arg.IndexOf('='));
                directories[id] = arg.Substring(id.Length + 1);
                computers[id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:{0}/", port);
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(state => Serve(client));
            }
        }

        /// <summary>
        /// One request per connection, whatever its path or Host header (a proxy may send an absolute URI).
        /// </summary>
        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        var b = stream.ReadByte();
                        if (b < 0)
                        {
                            return;
                        }
                        head.Append((char)b);
                    }
                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var headers = lines.Skip(1).Where(l => l.IndexOf(':') > 0)
                        .ToLookup(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                    string value;
                    if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    {
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }
                    var body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                    for (int read = 0, n; read < body.Length; read += n)
                    {
                        if ((n = stream.Read(body, read, body.Length - read)) == 0)
                        {
                            throw new EndOfStreamException();
                        }
                    }
                    int status;
                    var answer = Encoding.UTF8.GetBytes(Handle(lines[0], headers, Encoding.UTF8.GetString(body), out status));
                    Write(stream, Encoding.ASCII.GetBytes(string.Format(
                        "HTTP/1.1 {0} {1}\r\nContent-Type: application/x-amz-json-1.1\r\nx-amzn-RequestId: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                        status, status == 200 ? "OK" : "Bad Request", Guid.NewGuid(), answer.Length)));
                    Write(stream, answer);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("bad request: {0}", ex.Message);
                }
            }
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static string Handle(string requestLine, Dictionary<string, string> headers, string body, out int status)
        {
            string target, authorization, message, answer = null;
            headers.TryGetValue("X-Amz-Target", out target);
            headers.TryGetValue("Authorization", out authorization);
            // Only the access key ID is taken from the Credential field, and the signature is
            // never checked, so any key is accepted. AWS verifies the Signature Version 4
            // signature and rejects a wrong one.
            var keyId = Regex.Match(authorization ?? string.Empty, @"Credential=([^/,\s]+)/").Groups[1].Value;
            JObject request;
            try
            {
                request = JObject.Parse(body);
            }
            catch (JsonException)
            {
                request = null;
            }
            var directoryId = (string)request?["DirectoryId"];
            var name = (string)request?["ComputerName"];
            var ou = (string)request?["OrganizationalUnitDistinguishedName"];
            string error;
            lock (directories)
            {
                error = Check(requestLine, target, keyId, request, out message);
                if (error == null)
                {
                    // Only the name is kept, and only for the life of this process. The password
                    // is discarded. The real service creates the computer account in the
                    // directory.
                    computers[directoryId].Add(name);
                    var distinguishedName = string.Format("CN={0},{1}", name, ou ?? "CN=Computers," + DomainComponents(directories[directoryId]));
                    answer = JsonConvert.SerializeObject(new { Computer = new { ComputerId = domainSid + "-" + nextRid++, ComputerName = name,
                        ComputerAttributes = new[] { new { Name = "DistinguishedName", Value = distinguishedName } } } });
                }
            }
            status = error == null ? 200 : 400;
            Console.WriteLine("CreateComputer directory={0} computer={1} ou={2} accessKeyId={3} result={4} {5}",
                directoryId ?? "-", name ?? "-", ou ?? "-", keyId.Length == 0 ? "-" : keyId, status, error ?? "OK");
            return answer ?? JsonConvert.SerializeObject(new Dictionary<string, string> { { "__type", error }, { "Message", message } });
        }

        /// <summary>
        /// The error code the service gives this request, or null when it is good.
        /// </summary>
        private static string Check(string requestLine, string target, string keyId, JObject request, out string message)
        {
            string dnsName;
            // Any path and Host header are accepted. Only the method and the X-Amz-Target header
            // decide the operation.
            if (!requestLine.StartsWith("POST ") || target != "DirectoryService_20150416.CreateComputer")
            {
                message = "Unknown operation " + target;
                return "UnknownOperationException";
            }
            if (keyId.Length == 0)
            {
                message = "Missing Authentication Token";
                return "MissingAuthenticationTokenException";
            }
            if (request == null)
            {
                message = "The request body is not a JSON object.";
                return "SerializationException";
            }
            var directoryId = (string)request["DirectoryId"];
            var name = (string)request["ComputerName"];
            var password = (string)request["Password"];
            var ou = (string)request["OrganizationalUnitDistinguishedName"];
            if (string.IsNullOrEmpty(directoryId) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            {
                message = "DirectoryId, ComputerName and Password are required.";
                return "InvalidParameterException";
            }
            if (!directories.TryGetValue(directoryId, out dnsName))
            {
                message = string.Format("Directory {0} does not exist.", directoryId);
                return "EntityDoesNotExistException";
            }
            // The stub checks only a minimum password length and no ComputerName length. The real
            // API also limits Password to 64 characters and ComputerName to 15.
            if (password.Length < 8)
            {
                message = "Password must be at least 8 characters long.";
                return "InvalidParameterException";
            }
            // The OU must lie inside the directory: corp.example.com -> ...,DC=corp,DC=example,DC=com.
            if (ou != null && !Regex.Replace(ou, @"\s*([,=])\s*", "$1").EndsWith("," + DomainComponents(dnsName), StringComparison.OrdinalIgnoreCase))
            {
                message = string.Format("Invalid organizational unit {0}: it is not in the directory {1}.", ou, dnsName);
                return "InvalidParameterException";
            }
            if (computers[directoryId].Contains(name))
            {
                message = string.Format("Computer {0} already exists in directory {1}.", name, directoryId);
                return "EntityAlreadyExistsException";
            }
            message = null;
            return null;
        }

        private static string DomainComponents(string dnsName)
        {
            return string.Join(",", dnsName.Split('.').Select(p => "DC=" + p));
        }
    }
}
