/*
 * Checks that Windows reports version 6.3 build 9600, then walks the USB enumeration tree under
 * HKLM. For each device key whose name is in the list, it sets four power-management values to 0
 * in every instance's Device Parameters subkey. A single changed flag, set inside the nested
 * loops, decides whether the final message asks for a restart. The program always waits for Enter
 * before exiting.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace KnxUsbRegistryPatcher {
    class Program {
        /// <summary>
        /// Entries are upper case because subkey names are upper-cased before lookup, so a key
        /// named "vid_0e77&amp;pid_0121" still matches.
        /// </summary>
        static string[] _usbDevices = {
            "VID_147B&PID_5120", 
            "VID_145C&PID_1490", 
            "VID_145C&PID_1330", 
            "VID_0E77&PID_0121", 
            "VID_135E&PID_0020", 
            "VID_135E&PID_0021", 
            "VID_135E&PID_0022", 
            "VID_135E&PID_0023", 
            "VID_135E&PID_0024", 
            "VID_135E&PID_0025", 
            "VID_135E&PID_0026", 
            "VID_0E77&PID_0141", 
            "VID_0E77&PID_0112", 
            "VID_0E77&PID_0111", 
            "VID_135E&PID_0027",
            "VID_0E77&PID_0102",
            "VID_0E77&PID_0104",
            "VID_0E77&PID_0103"
        };

        static void Main(string[] args) {
            Console.Write("Analyzing system... ");

            var isCompatible = true;
            // Only the first argument is checked, ignoring case: "-DEBUG" turns on verbose output,
            // and any other argument is ignored.
            var verboseOutput = (args != null && args.Length > 0 && 0 == string.Compare(args[0], "-debug", true)); 
            var windows81Version = new Version(6, 3, 9600, 0);
            // Revision is forced to 0, so only major, minor and build are compared; any other
            // version, older or newer, skips patching.
            var thisSystemVersion = new Version(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build, 0);
            if (thisSystemVersion != windows81Version) {
                isCompatible = false;
                if(verboseOutput)
                    Console.WriteLine("Looking for OS Version {0} but found {1}.", windows81Version, thisSystemVersion);
            }

            bool changed = false;
            var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (isCompatible && key != null) {
                if(verboseOutput)
                    Console.WriteLine("Enumerating USB devices below {0} ...", key.Name);
                foreach (string subkeyName in key.GetSubKeyNames()) {
                    if(verboseOutput)
                        Console.WriteLine("- Processing reg value {0} ...", subkeyName);
                    if (_usbDevices.Contains(subkeyName.ToUpperInvariant())) {
                        var devKey = key.OpenSubKey(subkeyName);
                        if (null != devKey) {
                            if(verboseOutput)
                                Console.WriteLine("- Adapting {0}.", subkeyName);
                            foreach (string subsubkeyName in devKey.GetSubKeyNames()) {
                                // Opened writable so the values can be set; instances without a
                                // Device Parameters subkey return null and are skipped.
                                var params_key = devKey.OpenSubKey(subsubkeyName + @"\Device Parameters", true);
                                if (null != params_key) {
                                    // Set as soon as any parameters key opens, before the writes,
                                    // so it reports that a key was found rather than that values
                                    // differed.
                                    changed = true;
                                    params_key.SetValue("AllowIdleIrpInD3", 0u, RegistryValueKind.DWord);
                                    params_key.SetValue("DeviceSelectiveSuspended", 0u, RegistryValueKind.DWord);
                                    params_key.SetValue("EnhancedPowerManagementEnabled", 0u, RegistryValueKind.DWord);
                                    params_key.SetValue("SelectiveSuspendEnabled", 0u, RegistryValueKind.DWord);
                                    params_key.Close();
                                }
                            }
                            devKey.Close();
                        }
                    }
                }
            }
            // key is null when the USB enumeration key is absent, hence the null-conditional
            // close.
            key?.Close();

            if (changed) {
                Console.WriteLine("adaption done.");
                Console.WriteLine(">> PLEASE RESTART WINDOWS <<");
                Console.WriteLine("Press Enter to continue.");
            }
            else {
                Console.WriteLine("no adaption required.");
                Console.WriteLine("Press Enter to continue.");
            }
            Console.ReadLine();
        }
    }
}
