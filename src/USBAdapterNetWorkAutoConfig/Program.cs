/*
 * Reconfigures a network adapter's IPv4 address from the command line. Main takes an address, a
 * subnet mask and an adapter description pattern. It first calls CheckRegistryIpAdress, which
 * switches to DHCP any adapter whose registry TCP/IP parameters already hold that address. It then
 * calls SetIpAddress to assign the address statically through WMI to each adapter whose
 * description matches the pattern. Because the registry pass runs first, an existing static entry
 * with the same address is removed before the address is assigned again.
 */
using System;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Threading;

namespace USBAdapterNetWorkAutoConfig
{
    class Program
    {
        /// <summary>
        /// Walks every subkey of the NetworkCards key and reads each card's ServiceName to locate
        /// that service's Tcpip parameters, which it opens writable. When the IPAddress
        /// multi-string contains ipAdress, it sets EnableDHCP to 1 and deletes both the IPAddress
        /// and SubnetMask values. This drops every address on that card, not only the one that
        /// matched.
        /// </summary>
        public static void CheckRegistryIpAdress(string ipAdress)
        {
            //Get Registry Key
            
            Console.WriteLine("Scan Registriy ...");
            const string keyName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards";
            const string keyNameTcip = @"SYSTEM\CurrentControlSet\Services\";
            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey networkCardsKey = localMachine.OpenSubKey(keyName);
            if (networkCardsKey == null)
            {
                // Without the NetworkCards key there is nothing to scan.
                return;
            }

            string[] subKeyNames = networkCardsKey.GetSubKeyNames();
            networkCardsKey.Close();

            foreach (string subKeyName in subKeyNames)
            {
                string subKeyNameFull = keyName + @"\" + subKeyName;
                RegistryKey networkCardNameKey = localMachine.OpenSubKey(subKeyNameFull);
                if (networkCardNameKey == null)
                {
                    // A card subkey that cannot be opened ends the whole scan, not just that card.
                    return;
                }

                string serviceName = (string)networkCardNameKey.GetValue("ServiceName");
                string Description = (string)networkCardNameKey.GetValue("Description");
                // For a service name S this yields
                // SYSTEM\CurrentControlSet\Services\S\Parameters\Tcpip.
                string keyNameTcipFull = keyNameTcip + serviceName + @"\Parameters\Tcpip";
                
                Console.WriteLine("Scan Key: " + keyNameTcipFull);
                RegistryKey tcipKey = localMachine.OpenSubKey(keyNameTcipFull,true);
                if (tcipKey != null)
                {
                    string[] ipValues = (string[])tcipKey.GetValue("IPAddress");
                    string[] sbnMaskValues = (string[])tcipKey.GetValue("SubnetMask");
                    // Counts the position within ipValues and is advanced after every entry, so
                    // the mask printed for a match is the one at the same index as the address.
                    int subnetMaskIndex = 0;
                    if (ipValues != null)
                    {
                        foreach (string ipValue in ipValues)
                        {
                            if (ipAdress == ipValue)
                            {
                                Console.Write("Found Device " + Description + " with IpAdress: " + ipValue);
                                Console.WriteLine("IPAddress = " + ipValue);
                                if (sbnMaskValues != null && sbnMaskValues[subnetMaskIndex] != null)
                                {
                                    Console.Write(" SubnetMask: " + sbnMaskValues[subnetMaskIndex]);
                                }
                                Console.WriteLine();
                                Console.WriteLine("Enable DHCP and remove IP and SubNet Setting");
                                tcipKey.SetValue("EnableDHCP", 1);
                                // Each value is deleted only if present, since DeleteValue throws
                                // for a missing name. The check also stops a second matching entry
                                // in the same array from deleting the value again.
                                if (tcipKey.GetValue("IPAddress") != null) tcipKey.DeleteValue("IPAddress");
                                if (tcipKey.GetValue("SubnetMask") != null) tcipKey.DeleteValue("SubnetMask");
                                Console.WriteLine("..............");
                            }

                            subnetMaskIndex += 1;
                        }
                    }

                    tcipKey.Close();
                }
            }

            // Closes the HKLM base key once every card has been scanned.
            localMachine.Close();
        }
        
        /// <summary>
        /// Converts the wildcard pattern to a case-insensitive regex, enumerates
        /// Win32_NetworkAdapterConfiguration instances and calls EnableStatic on every adapter
        /// whose Description matches, with one address and one mask. Returns true if any
        /// description matched, even when EnableStatic then failed.
        /// </summary>
        public static bool SetIpAddress(string adapterDescription, string ipAddress, string subnetMask,string gateway=null)
        {
            var adapters = new ManagementClass("Win32_NetworkAdapterConfiguration");
            var adapterCollection = adapters.GetInstances();
            Console.Write("...");
            // The order matters. Backslashes are doubled first so that the escapes added later are
            // not doubled. Dots are escaped before ? is turned into a dot. For example, *LAN95*
            // becomes .*?LAN95.*?, and because the regex is unanchored it can match anywhere in
            // the description.
            adapterDescription = adapterDescription.Replace(@"\", @"\\");
            adapterDescription = adapterDescription.Replace(@".", @"\.");
            adapterDescription = adapterDescription.Replace(@"?", @".");
            adapterDescription = adapterDescription.Replace(@"*", @".*?");
            // A space in the pattern matches any single whitespace character.
            adapterDescription = adapterDescription.Replace(@" ", @"\s");
            
            var descriptionRegex = new Regex(adapterDescription, RegexOptions.IgnoreCase);
            bool adapterFound = false;
            foreach (ManagementObject adapterObject in adapterCollection)
            {
                var descriptionValue = adapterObject["Description"].ToString();
                Console.Write(".");
                if (descriptionRegex.IsMatch(descriptionValue))
                {
                    adapterFound = true;
                    try
                        {
                            Console.WriteLine("");
                            Console.WriteLine("...... Adapter match found:");
                            Console.WriteLine("Caption: " + adapterObject.GetPropertyValue("Caption").ToString());
                            Console.WriteLine("Description: " + adapterObject.GetPropertyValue("Description").ToString());
                            Console.WriteLine("SettingID: " + adapterObject.GetPropertyValue("SettingID").ToString());
                            Console.WriteLine("DHCPEnabled: " + adapterObject.GetPropertyValue("DHCPEnabled").ToString());
                            Console.WriteLine("IPEnabled: " + adapterObject.GetPropertyValue("IPEnabled").ToString());
                            Console.WriteLine("---------------------------------------------------------------");

                            // EnableStatic takes arrays of addresses and masks; here each holds a
                            // single entry.
                            var managementBaseObject = adapterObject.GetMethodParameters("EnableStatic");
                            managementBaseObject["IPAddress"] = new string[] { ipAddress };
                            managementBaseObject["SubnetMask"] = new string[] { subnetMask };

                            var setIP = adapterObject.InvokeMethod("EnableStatic", managementBaseObject, null);
                            // A ReturnValue of 0 means success; any other code is printed as a raw
                            // number.
                            uint returnValue = (uint)setIP.GetPropertyValue("ReturnValue");
                            if (returnValue != 0)
                            {
                                Console.WriteLine("IP Setting Failed: " + returnValue);
                            }
                            else
                            {
                                Console.WriteLine("IP Setting succeded");
                            }
                    }
                    catch (Exception exception)
                    {
                        // An exception on one adapter is reported, and the loop continues with the
                        // next adapter.
                        Console.WriteLine("IP Setting Failed: " + exception.Message);
                    }
                }
            }
            Console.WriteLine(".");
            return adapterFound;
        }
        
        /// <summary>
        /// Needs at least three arguments: address, mask and description pattern. With fewer, it
        /// prints usage, changes nothing and still runs the closing countdown.
        /// </summary>
        static void Main(string[] args)
        {
            string IpAdresse = "";
            string SubNetMask = "";
            string AdapterDescriptionString = "";
            if (args.Length < 3) {
                Console.WriteLine("Use: USBADapterNetWorkAutoConfig IpAdresse SubNetMask AdapterDescription");
                Console.WriteLine("Example: ");
                Console.WriteLine("Use: USBADapterNetWorkAutoConfig 192.168.0.1 255.255.255.0 *LAN95*");
                Console.WriteLine("AdapterDescription: Identification String for Adapter including Wildcards");
                Console.WriteLine("*LAN95* used for Beckhoff CU8880-0010 Modul");
            }
            else {

                IpAdresse = args[0];
                SubNetMask = args[1];
                AdapterDescriptionString =args[2];
                Console.WriteLine("Ip Adresse: " + IpAdresse);
                Console.WriteLine("SubNetMask: " + SubNetMask);
                Console.WriteLine("Description Search String: " + AdapterDescriptionString);
                Console.WriteLine("");
                //Check registry;
                Console.WriteLine("Search for IP Setting: " + IpAdresse);
                // Runs before the WMI change so that any adapter already holding this address in
                // the registry is moved to DHCP first.
                CheckRegistryIpAdress(IpAdresse);
                //Modify new settings
                Console.WriteLine("Search and Modify Adapter Settings");
                // Returns false only when no adapter description matched the pattern.
                if (!SetIpAddress(AdapterDescriptionString, IpAdresse , SubNetMask))
                {
                    Console.WriteLine("no device found");
                }
            }
            // Waits up to five seconds in 100 ms steps and ends early once a key is available,
            // without reading that key. A number is printed each time the timer reaches a whole
            // second, so 5000 falls to 4000 and prints " .. 4", continuing down to " .. 0".
            int timer=5000;
            Console.Write("Press Key or wait ... 5 ");
            while (timer>0 && Console.KeyAvailable==false)
            {
                Thread.Sleep(100);
                timer -= 100;
                if (timer%1000 == 0)
                {
                    Console.Write(" .. " + (timer / 1000));
                }
            }
        }
    }
}
