// Stands in for System.Management (WMI), which Mono does not have: only the members DomainJoin
// calls. The classes Win32_NetworkAdapterConfiguration and Win32_NetworkAdapter are read from and
// written to Mono's registry store (MONO_REGISTRY_PATH): each key
// HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{GUID} is one adapter, with
// the values Caption, Index, IPEnabled, NetConnectionStatus (DWORDs), NameServer, DhcpNameServer
// and Domain (strings). SetDNSServerSearchOrder writes the adapter's NameServer;
// SetDNSSuffixSearchOrder writes Parameters\SearchList.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.Win32;

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>Accepted and ignored: calls are synchronous.</summary>
    public class InvokeMethodOptions { }

    public class PropertyData
    {
        private readonly ManagementBaseObject owner;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public string Name { get; }

        public object Value => owner[Name];
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner) => this.owner = owner;

        public PropertyData this[string propertyName] => new PropertyData(owner, propertyName);
    }

    /// <summary>
    /// A WMI object's properties; names ignore case. An unknown name throws "Not found" like WMI.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get => Values.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
            set => Values[propertyName] = Values.ContainsKey(propertyName) ? value : throw new ManagementException("Not found");
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        /// <summary>
        /// Does nothing in this stub, while in System.Management Dispose releases the WMI object
        /// that the instance wraps.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private const string ParametersKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        private const string InterfacesKey = ParametersKey + @"\Interfaces";
        private const string ConfigurationClass = "Win32_NetworkAdapterConfiguration";
        private const string AdapterClass = "Win32_NetworkAdapter";

        private readonly string path;
        protected string ClassName;
        private string registryKey; // the adapter's key, set once bound to an instance

        internal ManagementObject() { }

        /// <summary>A path "Class.Property=Value", bound by Get().</summary>
        public ManagementObject(string path) => this.path = path;

        /// <summary>
        /// Only a path of one class, one property and one value is taken here, and the first
        /// instance whose property matches, ignoring case, is bound, whatever the property is.
        /// System.Management takes full WMI object paths and binds by the class's key properties.
        /// </summary>
        public void Get()
        {
            var m = Regex.Match(path ?? string.Empty, @"^(\w+)\.(\w+)=""?([^""]*)""?$");
            if (!m.Success)
                throw new ManagementException("Invalid object path");

            var found = Instances(m.Groups[1].Value).FirstOrDefault(o =>
                o.Values.ContainsKey(m.Groups[2].Value) &&
                string.Equals(Convert.ToString(o.Values[m.Groups[2].Value]), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw new ManagementException("Not found");

            ClassName = found.ClassName;
            registryKey = found.registryKey;
            foreach (var pair in found.Values)
            {
                Values[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Only SetDNSServerSearchOrder on a bound adapter configuration gets parameters here, and
        /// only DNSServerSearchOrder among them. In System.Management any method of the class gives
        /// its full parameter object.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            CheckInstanceMethod(methodName);
            var inParameters = new ManagementBaseObject();
            inParameters.Values["DNSServerSearchOrder"] = null;
            return inParameters;
        }

        /// <summary>SetDNSServerSearchOrder: a null or empty list gives the adapter back to DHCP.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            CheckInstanceMethod(methodName);
            var servers = inParameters == null ? null : inParameters["DNSServerSearchOrder"] as string[];
            SetValue(registryKey, "NameServer", servers == null ? string.Empty : string.Join(",", servers));
            var outParameters = new ManagementBaseObject();
            // ReturnValue is always 0 here, whatever the write did, while WMI reports the method's
            // own result code, which is not 0 when the method fails.
            outParameters.Values["ReturnValue"] = 0u;
            return outParameters;
        }

        /// <summary>The static SetDNSSuffixSearchOrder(string[]): the list becomes SearchList.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (ClassName != ConfigurationClass || methodName != "SetDNSSuffixSearchOrder")
                throw new ManagementException("Method not found");

            var suffixes = args == null || args.Length == 0 ? null : args[0] as string[];
            SetValue(ParametersKey, "SearchList", suffixes == null ? string.Empty : string.Join(",", suffixes));
            // Always 0 here as well, while WMI returns the method's result code.
            return 0u;
        }

        /// <summary>
        /// Every adapter key of the store as an instance of the class, in Index order. SettingID is
        /// the key's name upper-cased, since Mono keeps key names lower-cased.
        /// </summary>
        internal static List<ManagementObject> Instances(string className)
        {
            if (className != ConfigurationClass && className != AdapterClass)
                throw new ManagementException("Invalid class");

            var instances = new List<ManagementObject>();
            using (var interfaces = Registry.LocalMachine.OpenSubKey(InterfacesKey))
            {
                foreach (var name in interfaces == null ? new string[0] : interfaces.GetSubKeyNames())
                {
                    using (var key = interfaces.OpenSubKey(name))
                    {
                        var o = new ManagementObject { ClassName = className, registryKey = InterfacesKey + @"\" + name };
                        o.Values["Index"] = Convert.ToUInt32(key.GetValue("Index", 0));
                        o.Values["Caption"] = key.GetValue("Caption") as string;
                        if (className == AdapterClass)
                        {
                            o.Values["NetConnectionStatus"] = Convert.ToUInt16(key.GetValue("NetConnectionStatus", 0));
                        }
                        else
                        {
                            o.Values["SettingID"] = name.ToUpperInvariant();
                            o.Values["IPEnabled"] = Convert.ToInt32(key.GetValue("IPEnabled", 0)) != 0;
                            o.Values["DNSServerSearchOrder"] = Servers(key, "NameServer") ?? Servers(key, "DhcpNameServer");
                            var domain = key.GetValue("Domain") as string;
                            o.Values["DNSDomain"] = string.IsNullOrEmpty(domain) ? null : domain;
                        }

                        instances.Add(o);
                    }
                }
            }

            return instances.OrderBy(o => (uint)o.Values["Index"]).ToList();
        }

        private static string[] Servers(RegistryKey key, string valueName)
        {
            var servers = ((key.GetValue(valueName) as string) ?? string.Empty)
                .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return servers.Length == 0 ? null : servers;
        }

        /// <summary>Writes and flushes at once: Mono caches managed writes until then.</summary>
        private static void SetValue(string keyName, string valueName, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(valueName, value);
                key.Flush();
            }
        }

        private void CheckInstanceMethod(string methodName)
        {
            if (ClassName != ConfigurationClass || registryKey == null || methodName != "SetDNSServerSearchOrder")
                throw new ManagementException("Method not found");
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) => ClassName = path;

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(Instances(ClassName));
    }

    /// <summary>Only "SELECT * FROM Class".</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) => query = queryString;

        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query ?? string.Empty, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query");

            return new ManagementObjectCollection(ManagementObject.Instances(m.Groups[1].Value));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) => this.items = items;

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        public void Dispose() { }
    }
}
