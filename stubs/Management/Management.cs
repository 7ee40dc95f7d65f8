// Stand-in for WMI (System.Management), whose Mono build throws NotImplementedException. It answers
// "SELECT * FROM <class> Where <property> LIKE '<pattern>'" (or = '<value>') for Win32_Printer and
// Win32_TCPIPPrinterPort from the registry keys where the Windows spooler keeps printers and ports.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WMI error, such as a query it does not understand or an object that is gone.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The value of one property of a WMI object.
    /// </summary>
    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>
    /// The objects a query returns.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    /// <summary>
    /// One printer or port, read from its registry key.
    /// </summary>
    public class ManagementObject
    {
        private readonly string parentKey;
        private readonly string keyName;

        internal ManagementObject(string parentKey, string keyName, Dictionary<string, PropertyData> properties)
        {
            this.parentKey = parentKey;
            this.keyName = keyName;
            Properties = properties;
        }

        public Dictionary<string, PropertyData> Properties { get; private set; }

        /// <summary>
        /// Removes the object's key with its subkeys, as deleting a printer or a port does.
        /// </summary>
        public void Delete()
        {
            using (RegistryKey parent = Registry.LocalMachine.OpenSubKey(parentKey, true))
            {
                if (parent == null || parent.OpenSubKey(keyName) == null)
                {
                    throw new ManagementException("Not found");
                }
                parent.DeleteSubKeyTree(keyName);
            }
        }
    }

    /// <summary>
    /// Runs a WQL query against the spooler's registry keys.
    /// </summary>
    public class ManagementObjectSearcher
    {
        const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
        const string PortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";

        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s*(LIKE\s|=)\s*'((?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string wmiClass = match.Groups[1].Value;
            string property = match.Groups[2].Value;
            string pattern = Regex.Replace(match.Groups[4].Value, @"\\(.)", "$1");
            // = compares the whole value, as LIKE does with no wildcards, ignoring case.
            Regex like = match.Groups[3].Value == "=" ? new Regex("^" + Regex.Escape(pattern) + "$", RegexOptions.IgnoreCase) : LikePattern(pattern);

            ManagementObjectCollection found = new ManagementObjectCollection();
            bool printers = wmiClass.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase);
            if (!printers && !wmiClass.Equals("Win32_TCPIPPrinterPort", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class");
            }
            string parentKey = printers ? PrintersKey : PortsKey;
            using (RegistryKey parent = Registry.LocalMachine.OpenSubKey(parentKey))
            {
                if (parent == null)
                {
                    return found;
                }
                foreach (string keyName in parent.GetSubKeyNames())
                {
                    Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
                    using (RegistryKey key = parent.OpenSubKey(keyName))
                    {
                        if (printers)
                        {
                            properties["DeviceID"] = new PropertyData(key.GetValue("Name"));
                            properties["DriverName"] = new PropertyData(key.GetValue("Printer Driver"));
                            properties["PortName"] = new PropertyData(key.GetValue("Port"));
                        }
                        else
                        {
                            properties["Name"] = new PropertyData(keyName);
                        }
                    }
                    PropertyData compared;
                    if (!properties.TryGetValue(property, out compared))
                    {
                        throw new ManagementException("Invalid query");
                    }
                    if (compared.Value != null && like.IsMatch(compared.Value.ToString()))
                    {
                        found.Add(new ManagementObject(parentKey, keyName, properties));
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Turns a LIKE pattern into a regular expression: % is any text, _ any one character.
        /// </summary>
        private static Regex LikePattern(string pattern)
        {
            StringBuilder regex = new StringBuilder("^");
            foreach (char c in pattern)
            {
                regex.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            }
            return new Regex(regex.Append("$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
