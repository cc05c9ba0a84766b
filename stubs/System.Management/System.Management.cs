// Stand-in for WMI (System.Management), which Mono does not implement. It serves only what
// Program.cs calls: Win32_NetworkAdapterConfiguration instances read from the registry's
// network cards, and their EnableStatic, which writes the address into the card's Tcpip key.
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace System.Management
{
    /// <summary>
    /// GetInstances fills each adapter's property dictionary from the registry, and InvokeMethod
    /// reads its SettingID back to find the Tcpip key it writes. The path given to ManagementClass
    /// is ignored, unlike System.Management, which binds to that WMI class.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Ignores methodName and options, so any method name writes the static address, unlike
        /// System.Management, which runs the named WMI method.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var result = new ManagementBaseObject();
            var ipAddress = (string[])inParameters["IPAddress"];
            var subnetMask = (string[])inParameters["SubnetMask"];
            if (!Array.TrueForAll(ipAddress, IsDottedIPv4))
            {
                result["ReturnValue"] = 70u;
            }
            else if (!Array.TrueForAll(subnetMask, IsDottedIPv4))
            {
                result["ReturnValue"] = 66u;
            }
            else
            {
                using (RegistryKey tcpipKey = Registry.LocalMachine.CreateSubKey(ManagementClass.TcpipKeyName(this["SettingID"])))
                {
                    tcpipKey.SetValue("IPAddress", ipAddress);
                    tcpipKey.SetValue("SubnetMask", subnetMask);
                    tcpipKey.SetValue("EnableDHCP", 0);
                }
                result["ReturnValue"] = 0u;
            }
            return result;
        }

        private static bool IsDottedIPv4(string address)
        {
            string[] parts = address.Split('.');
            return parts.Length == 4 && Array.TrueForAll(parts, part => byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementClass
    {
        private const string NetworkCardsKeyName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards";

        public ManagementClass(string path)
        {
        }

        internal static string TcpipKeyName(object settingId)
        {
            return @"SYSTEM\CurrentControlSet\Services\" + settingId + @"\Parameters\Tcpip";
        }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new ManagementObjectCollection();
            using (RegistryKey networkCardsKey = Registry.LocalMachine.OpenSubKey(NetworkCardsKeyName))
            {
                foreach (string subKeyName in networkCardsKey == null ? new string[0] : networkCardsKey.GetSubKeyNames())
                {
                    var adapter = new ManagementObject();
                    using (RegistryKey cardKey = networkCardsKey.OpenSubKey(subKeyName))
                    {
                        adapter["Description"] = cardKey.GetValue("Description");
                        adapter["SettingID"] = cardKey.GetValue("ServiceName");
                    }
                    adapter["Caption"] = "[" + subKeyName.PadLeft(8, '0') + "] " + adapter["Description"];
                    using (RegistryKey tcpipKey = Registry.LocalMachine.OpenSubKey(TcpipKeyName(adapter["SettingID"])))
                    {
                        adapter["DHCPEnabled"] = tcpipKey != null && Equals(tcpipKey.GetValue("EnableDHCP"), 1);
                        adapter["IPEnabled"] = tcpipKey != null;
                    }
                    instances.Add(adapter);
                }
            }
            return instances;
        }
    }
}
