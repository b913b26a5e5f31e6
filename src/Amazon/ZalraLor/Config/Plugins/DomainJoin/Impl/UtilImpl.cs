/*
 * Gathers static helpers for the plugin: process-wide instance facts in SystemDetails, an HTTP
 * response reader, version matching and encoding, and registry and WMI lookups of DNS settings.
 * TryGetDnsSuffixList builds on the others. It merges the TCP/IP registry values read by the
 * TryGet helpers, the devolved parents of the primary domain when IsDnsSearchUseDomainDevolution
 * allows it, and the DNS domain of each connected adapter into one lowercase list without
 * duplicates. The registry TryGet helpers all read the same Tcpip\Parameters key and report false
 * only when an exception occurs, not when a value is absent.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Security.Principal;
using Amazon;
using Microsoft.Win32;
using Newtonsoft.Json;
using ILogger = Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils.ILogger;

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl
{
    public static class UtilImpl
    {

        public enum LicenseType
        {
            ProvidedByAmazon, BringYourOwnLicense, Unknown
        }


        /// <summary>
        /// All members are static, so these values form one process-wide set; WindowsLicenseType
        /// stays Unknown until something assigns it.
        /// </summary>
        public class SystemDetails
        {
            public static string InstanceRegion { get; set; }
            public static bool IsInVpc { get; set; }
            public static string UserData { get; set; }

            public static string InstanceId { get; set; }
            public static string AmiId { get; set; }
            public static string InstanceType { get; set; }

            public static LicenseType WindowsLicenseType { get; set; } = LicenseType.Unknown;

            public class DriveMappings
            {
                /// <summary>
                /// Shared by every instance; AddDisk appends to it without checking for duplicates.
                /// </summary>
                private static readonly List<DriveMappings> DriveMappingList= new List<DriveMappings>();
                public int DiskIndex { get; set; }
                public bool IsEphemeral { get; set; }
                public string MountPoint { get; set; }
                public string Blockdevice { get; set; }

                public DriveMappings(int diskIndex, bool isEphemeral, string mountPoint, string blockdevice)
                {
                    this.DiskIndex = diskIndex;
                    this.IsEphemeral = isEphemeral;
                    this.MountPoint = mountPoint;
                    this.Blockdevice = blockdevice;
                }

                /// <summary>
                /// Leaves IsEphemeral false and MountPoint and Blockdevice null.
                /// </summary>
                public DriveMappings(int diskIndex)
                {
                    this.DiskIndex = diskIndex;
                }

                public override string ToString()
                {
                    // Gives, for example, "True, D:\"; a null MountPoint leaves the part after the
                    // comma empty.
                    return IsEphemeral.ToString() + ", " + MountPoint;
                }
                public static void AddDisk(int diskIndex, bool isEphemeral, string mountPoint, string blockdevice)
                {
                    DriveMappingList.Add(new DriveMappings(diskIndex, isEphemeral, mountPoint, blockdevice));
                }
            }

        }

        public static string ReadResponseStream(HttpWebResponse response)
        {
            string responseText;
            using (var responseStream = response.GetResponseStream())
            {
                // Reads in 8192-byte chunks and decodes each chunk as ASCII before appending; a
                // null stream yields an empty string.
                var responseBuffer = new byte[8192];
                responseText = "";
                int bytes;
                while (responseStream != null && (bytes = responseStream.Read(responseBuffer, 0, responseBuffer.Length)) > 0)
                {
                    responseText += System.Text.Encoding.ASCII.GetString(responseBuffer, 0, bytes);
                }
            }
            return responseText;
        }

        public static bool TryGetBestVersionMatch(string matchVerString, string[] list, out int bestMatch)
        {
            var foundMatch = false;
            bestMatch = -1;
            // The target and every list entry are parsed with Version, so a malformed string
            // throws, and two equal entries make SortedDictionary.Add throw.
            var match = new Version(matchVerString);
            var verList = new SortedDictionary<Version, int>(new DescendingComparer<Version>());
            for (var i = 0; i < list.Length; i++)
            {
                verList.Add(new Version(list[i]), i);
            }
            // Entries are visited from highest version to lowest, and the first one strictly below
            // the target wins. Example: target 2.5 with list [1.0, 3.0, 2.0] visits 3.0, then 2.0,
            // which is lower, so bestMatch is 2 and the result is true. An equal version does not
            // count. With no lower version the result is false and bestMatch holds the index of
            // the lowest version, or -1 for an empty list.
            foreach (var kv in verList)
            {
                bestMatch = kv.Value;
                if (match > kv.Key)
                {
                    foundMatch = true;
                    break;
                }
            }
            return foundMatch;
        }

        public static Dictionary<TKey, TValue> CreateDictionaryFromArray<TKey, TValue>(TKey[] populateWithArray, TValue defaultValue, int initialCapaticy)
        {
            var dict = new Dictionary<TKey, TValue>(initialCapaticy);
            // Every key gets the same value; a duplicate or null key makes Dictionary.Add throw.
            foreach (var k in populateWithArray)
            {
                dict.Add(k, defaultValue);
            }
            return dict;
        }

        public static bool TryGetDnsSuffixList(out string[] zones)
        {
            // Stays empty unless the whole search succeeds; any exception, including one from WMI
            // or the adapter casts, returns false.
            zones = new string[0];

            try
            {
                //adapter.DNSDomainSuffixSearchOrder always returns null, query the nic directly
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter");
                using ManagementObjectCollection items = searcher.Get();

                // Insertion order sets the search order: registry SearchList, primary domain and
                // its devolved parents, NV Domain, then the DNSDomain of each connected adapter.
                // Every entry is lowercased, so the exact match in AddIfNotExist also catches
                // names that differ only in case.
                var zoneList = new List<String>(2);

                string[] searchList;
                if (UtilImpl.TryGetGlobalSearchList(out searchList))
                {
                    if (searchList != null)
                    {
                        foreach (string v in searchList)
                        {
                            AddIfNotExist(ref zoneList, v.ToLower());
                        }
                    }
                }

                string dom;
                if (UtilImpl.TryGetPrimaryDnsDomain(out dom))
                {
                    if (!String.IsNullOrEmpty(dom))
                    {
                        AddIfNotExist(ref zoneList, dom.ToLower());

                        if (IsDnsSearchUseDomainDevolution())
                        {
                            string[] domSplit = dom.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            // Devolution runs only for names of three or more labels. Example:
                            // a.b.corp.com splits into four labels; starting from com, the loop
                            // adds corp.com, then b.corp.com, then a.b.corp.com, which is already
                            // present and skipped. A two-label name such as corp.com adds nothing.
                            if (domSplit.Length > 2)
                            {
                                var sb = new System.Text.StringBuilder(domSplit[domSplit.Length - 1]);
                                //note that domSplit.Length -2 is the index of length -1
                                //thus the last loop is (length - 1 ) - 1
                                // any -1 is from the fact that the length is 1 based and the index
                                // is zero based.

                                //practically speaking the base domain is length  - 2 
                                for (int i = domSplit.Length - 2; i >= 0; i--)
                                {


                                    //prepend the next zone level, followed by an 
                                    //zone seperator
                                    sb.Insert(0, domSplit[i] + ".");
                                    AddIfNotExist(ref zoneList, sb.ToString().ToLower());
                                }
                            }
                        }
                    }
                }

                string nvDom;
                if (UtilImpl.TryGetNvDomain(out nvDom))
                {
                    if (!String.IsNullOrEmpty(nvDom))
                    {
                        AddIfNotExist(ref zoneList, nvDom.ToLower());
                    }
                }

                foreach (ManagementObject o
                    in items)
                {
                    if (IsNicConnected(o))
                    {
                        // Looks up the adapter's configuration through the Index of its
                        // Win32_NetworkAdapter row.
                        using var nicConfiguration = new ManagementObject("Win32_NetworkAdapterConfiguration.Index=" +
                                                                    o["Index"]);
                        nicConfiguration.Get();
                        var dnsDomain = (string)nicConfiguration["DNSDomain"];
                        if (!String.IsNullOrEmpty(dnsDomain))
                        {
                            AddIfNotExist(ref zoneList, dnsDomain.ToLower());
                        }
                    }
                }

                zones = zoneList.ToArray();

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsNicConnected(ManagementObject nicObj)
        {
            // The NIC is connected if the value of NetConnectionStatus is 2
            return (nicObj["NetConnectionStatus"] != null && (2 == (UInt16)nicObj["NetConnectionStatus"]));
        }

        private static void AddIfNotExist<T>(ref List<T> list, T value)
        {
            // Linear Contains with default equality, so strings match exactly and
            // case-sensitively.
            if (!list.Contains(value))
            {
                list.Add(value);
            }
        }

        private static bool IsDnsSearchUseDomainDevolution()
        {
            bool result = false;
            RegistryKey key = Registry.LocalMachine;
            try
            {
                using (RegistryKey pTcpIp = key.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
                {
                    if (pTcpIp != null)
                    {
                        // A missing value falls back to 0. Only an int equal to 1 gives true; any
                        // other number, a non-int value, a missing key or an exception gives
                        // false.
                        object oUseDomainNameDevo = pTcpIp.GetValue("UseDomainNameDevolution", 0, RegistryValueOptions.None);
                        if (oUseDomainNameDevo is int)
                        {
                            int iUseDomainNameDevo = (int)oUseDomainNameDevo;
                            switch (iUseDomainNameDevo)
                            {
                                case 0:
                                    break;
                                case 1:
                                    result = true;
                                    break;
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        public static bool TryGetGlobalSearchList(out string[] zones)
        {
            bool result = false;
            zones = new string[0];
            RegistryKey key = Registry.LocalMachine;
            try
            {
                using (RegistryKey pTcpIp = key.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
                {
                    if (pTcpIp != null)
                    {
                        // Read as one comma-separated string. A missing value gives an empty
                        // string and so an empty array, and a non-string value such as a
                        // multi-string leaves zones empty.
                        object oZones = pTcpIp.GetValue("SearchList", string.Empty, RegistryValueOptions.None);
                        if (oZones.GetType().Equals(typeof(string)))
                        {
                            zones = ((string)oZones).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                }
                // Reached even when the key or value is absent, so true means only that no
                // exception occurred.
                result = true;
            }
            catch (Exception)
            {

            }
            return result;
        }

        public static bool TryGetPrimaryDnsDomain(out string primary)
        {
            bool result = false;
            primary = string.Empty;
            RegistryKey key = Registry.LocalMachine;
            try
            {
                using (RegistryKey pTcpIp = key.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
                {
                    if (pTcpIp != null)
                    {
                        // A missing value gives string.Empty; a non-string value leaves primary
                        // empty.
                        object oDomain = pTcpIp.GetValue("Domain", string.Empty, RegistryValueOptions.None);
                        if (oDomain is string)
                        {
                            primary = (oDomain as string);
                        }
                    }
                }
                result = true;
            }
            catch (Exception)
            {

            }
            return result;
        }

        public static bool TryGetNvDomain(out string nvDom)
        {
            bool result = false;
            nvDom = string.Empty;
            RegistryKey key = Registry.LocalMachine;
            try
            {
                using (RegistryKey pTcpIp = key.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
                {
                    if (pTcpIp != null)
                    {
                        // Same pattern as TryGetPrimaryDnsDomain, reading the NV Domain value
                        // instead.
                        object oDomain = pTcpIp.GetValue("NV Domain", string.Empty, RegistryValueOptions.None);
                        if (oDomain is string)
                        {
                            nvDom = (oDomain as string);
                        }
                    }
                }
                result = true;
            }
            catch (Exception)
            {

            }
            return result;
        }

        public static bool TryGetDhcpDomain(out string dhcpDom)
        {
            bool result = false;
            dhcpDom = string.Empty;
            RegistryKey key = Registry.LocalMachine;
            try
            {
                using (RegistryKey pTcpIp = key.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
                {
                    if (pTcpIp != null)
                    {
                        // Same pattern, reading DhcpDomain.
                        object oDomain = pTcpIp.GetValue("DhcpDomain", string.Empty, RegistryValueOptions.None);
                        if (oDomain is string)
                        {
                            dhcpDom = (oDomain as string);
                        }
                    }
                }
                result = true;
            }
            catch (Exception)
            {

            }
            return result;
        }

        public static void RemoveRegistrySubKey(string rootKeyName, KeyValuePair<string, string> eqCondition, KeyValuePair<string, string> neqCondition)
        {
            using RegistryKey interfacesRoot = Registry.LocalMachine.OpenSubKey(rootKeyName, true);
            // Deletes at most one subkey tree under HKLM: the first subkey whose eqCondition value
            // equals the given text and whose neqCondition value exists and differs. Both are
            // compared as strings, ignoring case. A missing root does nothing, and registry access
            // errors are not caught.
            if (interfacesRoot != null)
            {
                foreach (string subKeyName in interfacesRoot.GetSubKeyNames())
                {
                    using RegistryKey subKey = interfacesRoot.OpenSubKey(subKeyName, true);

                    if (subKey != null
                        && subKey.GetValue(eqCondition.Key) != null
                        && subKey.GetValue(eqCondition.Key).ToString().Equals(eqCondition.Value, StringComparison.OrdinalIgnoreCase)
                        && subKey.GetValue(neqCondition.Key) != null
                        && !subKey.GetValue(neqCondition.Key).ToString().Equals(neqCondition.Value, StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        interfacesRoot.DeleteSubKeyTree(subKeyName);
                        // Stops after the first deletion, so any later matching subkeys stay.
                        break;
                    }
                }
            }
        }

        public static int GenHexVersionInt(string version)
        {
            // Expects 3 or 4 dot-separated numbers; a fourth section only counts toward that check
            // and is otherwise ignored.
            var list = version.Split(new[] { '.' });
            if (list.Length < 3 || list.Length > 4)
            {
                throw new ArgumentException("Version must contain either 3 or 4 sections.");
            }
            var sect1 = int.Parse(list[0]).ToString("X2");
            var sect2 = int.Parse(list[1]).ToString("X2");
            var sect3 = int.Parse(list[2]).ToString("X4");

            // Major and minor take two hex digits each and build takes four, so 1.2.3 becomes
            // 01020003, which is 0x01020003 = 16908291. A section wider than its field lengthens
            // the string and shifts the digits. More than eight hex digits make Convert.ToInt32
            // throw OverflowException, and exactly eight with a leading digit of 8 or above give a
            // negative number.
            var fromHex = sect1 + sect2 + sect3;
            var result = Convert.ToInt32(fromHex, 16);
            return result;
        }

        public class DescendingComparer<T> : IComparer<T> where T : System.IComparable<T>
        {
            public int Compare(T x, T y)
            {
                // Swapping the operands reverses the natural order, which is how versions are
                // sorted highest first.
                return y.CompareTo(x);
            }
        }

        public enum MsSqlEdition { Standard, Web, Enterprise }

        /// <summary>
        /// Maps fixed code strings to editions with the default case-sensitive comparer; an unknown
        /// code makes the indexer throw KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, MsSqlEdition> MsSqlBillingCodeToEdition = new
            Dictionary<string, MsSqlEdition>() {
            { "bp-6aa54003", MsSqlEdition.Standard },
            { "bp-65a5400c", MsSqlEdition.Web },
            { "bp-62a5400b", MsSqlEdition.Enterprise }
        };

    }
}
