/*
 * Runs the patcher as a separate Mono process against a fresh temporary registry folder and checks
 * its console output and the values it leaves behind. Run copies the sample registry stubs, points
 * Mono's registry at that folder, and can preload windows81.so, which the tests expect to unlock
 * the adaption. Values and Four build ";"-joined "name=value" strings so a test can compare a
 * device's values in one assertion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace KnxUsbRegistryPatcher.Tests {
    public class ProgramTests {
        const string Usb = "LocalMachine/system/currentcontrolset/enum/usb/";
        static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// The tests expect the first two devices to be adapted and the third to be left alone.
        /// </summary>
        static readonly string[] Devices = { "vid_0e77&pid_0121", "vid_135e&pid_0020", "vid_046d&pid_c52b" };

        // Runs the program under Mono as a user does, on a registry folder of its own.
        static (string Output, string Registry) Run(string args, bool windows81, bool sampleRegistry = true) {
            // Each run gets its own folder, so no test sees another's changes.
            var registry = Directory.CreateTempSubdirectory().FullName;
            if (sampleRegistry)
                Process.Start("cp", new[] { "-r", Bin + "../../../../stubs/registry/.", registry }).WaitForExit();
            var start = new ProcessStartInfo("mono", "KnxUsbRegistryPatcher.exe " + args) {
                WorkingDirectory = Bin, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            if (windows81)
                start.Environment["LD_PRELOAD"] = Bin + "windows81.so";
            using var process = Process.Start(start);
            // The program ends with "Press Enter to continue", so a newline is sent to let it
            // exit.
            process.StandardInput.WriteLine();
            // Output is read to the end before waiting, so a full pipe cannot block the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return (output, registry);
        }

        // The Device Parameters values of each instance of a device, as "name=value".
        static string Values(string registry, string device) =>
            string.Join(";", Directory.GetDirectories(registry + "/" + Usb + device, "device parameters", SearchOption.AllDirectories)
                .SelectMany(key => XDocument.Load(key + "/values.xml").Root.Elements()
                    .Select(value => value.Attribute("name").Value + "=" + value.Value).Order()));

        /// <summary>
        /// The names are already in alphabetical order, so Four("0") matches what Values produces
        /// for one instance.
        /// </summary>
        static string Four(string value) => string.Join(";", new[] { "AllowIdleIrpInD3", "DeviceSelectiveSuspended",
            "EnhancedPowerManagementEnabled", "SelectiveSuspendEnabled" }.Select(name => name + "=" + value));

        [Fact]
        public void AdaptionZeroesListedDevicesOnly() {
            var (output, registry) = Run("", windows81: true);
            Assert.Equal("Analyzing system... adaption done.\n>> PLEASE RESTART WINDOWS <<\nPress Enter to continue.\n", output);
            Assert.Equal(Four("0"), Values(registry, Devices[0]));
            Assert.Equal(Four("0"), Values(registry, Devices[1]));
            Assert.Equal(Four("1"), Values(registry, Devices[2]));
            // An instance with no Device Parameters key must not gain one.
            Assert.False(Directory.Exists(registry + "/" + Usb + Devices[1] + "/5&4d5e6f70&0&4/device parameters"));
        }

        [Fact]
        public void DebugPrintsWhatItLooksAt() {
            var (output, _) = Run("-DEBUG", windows81: true);
            Assert.Contains("Enumerating USB devices below HKEY_LOCAL_MACHINE\\system\\currentcontrolset\\enum\\usb ...\n", output);
            foreach (var device in Devices)
                Assert.Contains("- Processing reg value " + device + " ...\n", output);
            Assert.Contains("- Adapting " + Devices[0] + ".\n", output);
            Assert.Contains("- Adapting " + Devices[1] + ".\n", output);
            Assert.DoesNotContain("- Adapting " + Devices[2], output);
        }

        [Fact]
        public void OtherSystemsAreLeftAlone() {
            var (output, registry) = Run("-debug", windows81: false);
            // The OS version found depends on the host, so only the start and end are fixed.
            Assert.StartsWith("Analyzing system... Looking for OS Version 6.3.9600.0 but found ", output);
            Assert.EndsWith(".\nno adaption required.\nPress Enter to continue.\n", output);
            foreach (var device in Devices)
                Assert.Equal(Four("1"), Values(registry, device));

            (output, registry) = Run("", windows81: true, sampleRegistry: false);
            Assert.Equal("Analyzing system... no adaption required.\nPress Enter to continue.\n", output);
            Assert.Empty(Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories));
        }
    }
}
