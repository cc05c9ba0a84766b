/*
 * Runs the console program end to end and checks both what it prints and what it leaves in Mono's
 * file-backed registry. ProgramRun does one complete run in its constructor, keeps the output and
 * run time, and reads Tcpip values back from the copied registry files. ExampleRunTests shares one
 * static run across its facts, while OtherRunTests starts a fresh run for each fact.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace USBAdapterNetWorkAutoConfig.Tests
{
    // Runs the built program under mono, as a user does, on a fresh copy of the sample registry.
    public class ProgramRun
    {
        public const string Intel = "{5A1C3E77-8D2B-4F0E-9B61-2C7D04E8A913}";
        public const string Asix = "{B7E4F2A0-3C95-4D18-A6E2-91F0C5D3B468}";
        public const string Smsc = "{E93D6B15-7F40-42AC-8D5E-0A6C2B9F71D4}";

        public string Output { get; }
        public TimeSpan Elapsed { get; }
        private readonly string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramRun(params string[] args)
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string sample = Path.Combine(directory, "registry");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the sample folder, so
                // sample/LocalMachine/a/values.xml lands at registry/LocalMachine/a/values.xml;
                // the random directory name keeps File.Copy from meeting a file that already
                // exists.
                string target = registry + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            // Quoting each argument keeps a pattern with spaces, such as SMSC LAN9?00 USB 2.0*, as
            // one argument.
            var startInfo = new ProcessStartInfo("mono", "USBAdapterNetWorkAutoConfig.exe " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            Stopwatch stopwatch = Stopwatch.StartNew();
            using (Process process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            // Elapsed spans start to exit, so it includes the program's countdown that
            // CountsDownFiveSeconds checks.
            Elapsed = stopwatch.Elapsed;
        }

        // A value of the card's Tcpip key as the program left it, or null where it is gone.
        public string Tcpip(string serviceName, string valueName)
        {
            // Below LocalMachine the folder names are lower case, so the service name is lowered
            // to match; Asix's {B7E4F2A0-...} is read from {b7e4f2a0-...}.
            string file = Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "services", serviceName.ToLowerInvariant(), "parameters", "tcpip", "values.xml");
            // SingleOrDefault throws if two value elements share the name, and a missing
            // values.xml makes XDocument.Load throw rather than return null.
            return XDocument.Load(file).Root.Elements("value").Where(value => (string)value.Attribute("name") == valueName).Select(value => value.Value).SingleOrDefault();
        }
    }

    public class ExampleRunTests
    {
        private static readonly ProgramRun run = new ProgramRun("192.168.0.1", "255.255.255.0", "*LAN95*");

        [Fact]
        public void FreesTheAddressFromTheCardThatHoldsIt()
        {
            // The output shows the ASIX card held the requested address before the run; afterwards
            // its Tcpip key is back on DHCP with no address or mask.
            Assert.Contains("Found Device ASIX AX88772B USB2.0 to Fast Ethernet Adapter with IpAdress: 192.168.0.1", run.Output);
            Assert.Equal("1", run.Tcpip(ProgramRun.Asix, "EnableDHCP"));
            Assert.Null(run.Tcpip(ProgramRun.Asix, "IPAddress"));
            Assert.Null(run.Tcpip(ProgramRun.Asix, "SubnetMask"));
        }

        [Fact]
        public void SetsTheAddressOnTheMatchingAdapterOnly()
        {
            // The stub builds Caption from the card key padded to eight digits, so key 18 prints
            // as [00000018].
            Assert.Contains("Caption: [00000018] SMSC LAN9500 USB 2.0 to Ethernet 10/100 Adapter", run.Output);
            Assert.Contains("SettingID: " + ProgramRun.Smsc, run.Output);
            Assert.Contains("IP Setting succeded", run.Output);
            Assert.Equal("192.168.0.1", run.Tcpip(ProgramRun.Smsc, "IPAddress"));
            Assert.Equal("255.255.255.0", run.Tcpip(ProgramRun.Smsc, "SubnetMask"));
            Assert.Equal("0", run.Tcpip(ProgramRun.Smsc, "EnableDHCP"));
            Assert.Null(run.Tcpip(ProgramRun.Intel, "IPAddress"));
            Assert.Equal("1", run.Tcpip(ProgramRun.Intel, "EnableDHCP"));
        }

        [Fact]
        public void CountsDownFiveSeconds()
        {
            Assert.EndsWith("Press Key or wait ... 5  .. 4 .. 3 .. 2 .. 1 .. 0", run.Output.TrimEnd());
            Assert.True(run.Elapsed >= TimeSpan.FromSeconds(5), run.Elapsed.ToString());
        }
    }

    public class OtherRunTests
    {
        [Fact]
        public void TooFewArgumentsPrintUsage()
        {
            var run = new ProgramRun("192.168.0.1", "255.255.255.0");
            Assert.Contains("Use: USBADapterNetWorkAutoConfig IpAdresse SubNetMask AdapterDescription", run.Output);
            Assert.Contains("*LAN95* used for Beckhoff CU8880-0010 Modul", run.Output);
            // ASIX keeps the EnableDHCP of 0 it has in the sample, so a usage error changes no
            // card.
            Assert.Equal("0", run.Tcpip(ProgramRun.Asix, "EnableDHCP"));
        }

        [Fact]
        public void NoMatchingAdapterPrintsNoDeviceFound()
        {
            var run = new ProgramRun("192.168.0.1", "255.255.255.0", "*NOSUCH*");
            Assert.Contains("no device found", run.Output);
            Assert.Null(run.Tcpip(ProgramRun.Smsc, "IPAddress"));
        }

        [Fact]
        public void WildcardsMatchOneAdapterAndEnableStaticFailurePrintsItsCode()
        {
            // The last octet 300 does not fit a byte, so the stub's InvokeMethod returns 70 and
            // the program prints that code.
            var run = new ProgramRun("192.168.0.300", "255.255.255.0", "SMSC LAN9?00 USB 2.0*");
            Assert.Single(Regex.Matches(run.Output, "Adapter match found").Cast<Match>());
            Assert.Contains("Description: SMSC LAN9500", run.Output);
            Assert.Contains("IP Setting Failed: 70", run.Output);
        }
    }
}
