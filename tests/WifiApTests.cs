/*
 * Drives mx-wifiap-ctl against the service, device, registry and Wi-Fi AP state entries. The tests
 * cover setting a connection profile, starting and stopping the AP service, listing and rescanning
 * Wi-Fi modules, choosing the publisher, switching auto start and reporting status by Windows
 * product. xUnit builds a new instance for each test, so the constructor resets the shared
 * configuration in bin and creates two veth interfaces named as the modules, which Dispose
 * removes; only the first is listed as a device at the start. The last test calls WiFiApUCO in
 * process.
 */
using System;
using System.IO;
using MxWiFiApLibWrap;
using Xunit;

namespace Tests
{
    /// <summary>
    /// mx-wifiap-ctl (008 over 011) on the PowerShell, netsh, sc.exe and MxWiFiApLib stand-ins. The
    /// Wi-Fi modules are veth interfaces named like their devices (Mono describes an interface by its
    /// name); the program keeps its module list and login beside itself in bin/.
    /// </summary>
    public class WifiApTests : IDisposable
    {
        /// <summary>
        /// The Wi-Fi Direct virtual adapter tied to the AP service; one test swaps this exact text,
        /// so it must match the Replace calls there.
        /// </summary>
        const string Virtual = "class=Net|name=Microsoft Wi-Fi Direct Virtual Adapter|service=MxWiFiApService\n";
        static readonly string Ini = Path.Combine(StubState.Root, "bin", "WiFiApSvcConfiguration.ini");
        readonly StubState s = new StubState();

        public WifiApTests()
        {
            // Both files sit in bin and are shared by all tests, so each test restores the default
            // ini and deletes the cfg; File.Delete does nothing when the file is already gone.
            File.Copy(Path.Combine(StubState.Root, "MxWiFiApLibWrap", "WiFiApSvcConfiguration.ini"), Ini, true);
            File.Delete(Path.Combine(StubState.Root, "bin", "WiFiDirectConfig.cfg"));
            StubState.Ip("link add Wi-Fi-T1 type veth peer name wft1");
            StubState.Ip("link add Wi-Fi-T2 type veth peer name wft2");
            s["devices"] = "class=Net|name=Wi-Fi-T1|ifname=Wi-Fi-T1|wlan=Primary\n" + Virtual + "class=Net|name=eth0|ifname=eth0\n";
            s["services/MxWiFiApService"] = "Status=Stopped\nStartType=Manual\n";
            // Each test starts on a product for which status can report ON, as the first test's
            // Soft WiFi ON shows.
            Product("Windows 10 Enterprise LTSC 2021");
        }

        public void Dispose()
        {
            StubState.Ip("link del Wi-Fi-T1");
            StubState.Ip("link del Wi-Fi-T2");
            s.Dispose();
        }

        void Product(string name)
        {
            // The entry holds the ProductName value the product lookup reads; each call replaces
            // the whole values file.
            s[@"registry/LocalMachine/software/wow6432node/microsoft/windows nt/currentversion/values.xml"] =
                "<values><value name=\"ProductName\" type=\"string\">" + name + "</value></values>";
        }

        /// <summary>
        /// Returns stdout only; these tests never check exit codes.
        /// </summary>
        string Run(string args) { return s.Run("mx-wifiap-ctl", args).Out; }

        [Fact]
        public void StartAndStopDriveTheServiceAndStatusFollows()
        {
            // Start is refused until a profile exists, and get_connection_profile answers with the
            // same message.
            Assert.Contains("Currently no SSID and Password setting.", Run("start"));
            Assert.Contains("Currently no SSID and Password setting.", Run("get_connection_profile"));
            Run("set_connection_profile -s Plant-AP -p S3cret!42");
            Assert.Contains("SSID = Plant-AP\nPASS = S3cret!42", Run("get_connection_profile"));
            Assert.Contains("WiFi AP is running.", Run("start"));
            Assert.Contains("Status=Running", s["services/MxWiFiApService"]);
            Assert.Contains("Soft WiFi ON!", Run("status"));
            Assert.Contains("WiFi AP stopped.", Run("stop"));
            Assert.Contains("Soft WiFi OFF!", Run("status"));
            // restart after a stop brings the AP back up.
            Assert.Contains("WiFi AP is running.", Run("restart"));
        }

        [Fact]
        public void ModulesAreListedCachedRescannedAndPublished()
        {
            // Trimming and then adding one newline makes the comparison exact, whatever blank
            // lines surround the output.
            Assert.Equal("[1]\nName = Wi-Fi-T1\nFriendly Name = Wi-Fi-T1\n", Run("module_info").Trim('\n') + "\n");
            s["devices"] += "class=Net|name=Wi-Fi-T2|ifname=Wi-Fi-T2|wlan=Secondary\n";
            // module_info reads the list saved by the earlier call, so a device added since then
            // is not shown until rescan.
            Assert.DoesNotContain("Wi-Fi-T2", Run("module_info"));
            Assert.Contains("[2]\nName = Wi-Fi-T2", Run("rescan"));
            // A Wi-Fi device that no network interface describes is listed without a name.
            const string Unnamed = "class=Net|name=Intel(R) Wi-Fi 6E AX211|ifname=Wi-Fi-T2|wlan=Secondary\n";
            s["devices"] += Unnamed;
            Assert.Contains("Name = \nFriendly Name = Intel(R) Wi-Fi 6E AX211", Run("rescan"));
            s["devices"] = s["devices"].Replace(Unnamed, "");
            Run("rescan");
            // No publisher yet: the module that shares the Wi-Fi Direct virtual adapter's MAC is found and stored.
            s["devices"] = s["devices"].Replace(Virtual, Virtual.Replace("|service", "|ifname=Wi-Fi Direct|mac=" +
                File.ReadAllText("/sys/class/net/Wi-Fi-T2/address").Trim() + "|service"));
            // The virtual adapter now carries Wi-Fi-T2's MAC, read from its Linux sysfs file, so
            // get_publisher finds Wi-Fi-T2.
            Assert.Contains("Current WiFi Publisher:\nWi-Fi-T2 - Wi-Fi-T2", Run("get_publisher"));
            // The module found is stored as WiFi2, its index in the rescan list.
            Assert.Contains("CurrentPublisher=WiFi2", File.ReadAllText(Ini));
            // Index 1 selects Wi-Fi-T1, and the next get_publisher reads it back.
            Assert.Contains("Wi-Fi-T1 - Wi-Fi-T1\nto setup WiFi AP", Run("set_publisher -i 1"));
            Assert.Contains("Current WiFi Publisher:\nWi-Fi-T1 - Wi-Fi-T1", Run("get_publisher"));
        }

        [Fact]
        public void AutoModeNeedsAProfileAndTakesZeroOrOne()
        {
            Assert.Contains("Currently no SSID and Password setting.", Run("set_auto_mode -m 1"));
            Run("set_connection_profile -s Plant-AP -p S3cret!42");
            // With a profile set, mode 1 also switches the service record to Automatic start.
            Assert.Contains("Set WiFi AP start mode to:\nAuto", Run("set_auto_mode -m 1"));
            Assert.Contains("StartType=Automatic", s["services/MxWiFiApService"]);
            Assert.Contains("Current WiFi AP start mode:\nAuto", Run("get_auto_mode"));
            // Any value but 0 or 1 is refused.
            Assert.Contains("Auto mode must be 0 or 1", Run("set_auto_mode -m 2"));
            Assert.Contains("Manual", Run("set_auto_mode -m 0"));
        }

        [Fact]
        public void StatusDependsOnTheWindowsProduct()
        {
            s["services/MxWiFiApService"] = "Status=Running\n";
            Product("Windows 10 Pro");
            // The service is running yet this product reports OFF, so status depends on the
            // product and not only on the service.
            Assert.Contains("Soft WiFi OFF!", Run("status"));
            // 24H2 with a Wi-Fi 6E publisher: on when a Wi-Fi adapter that netsh does not list is up.
            Product("Windows 10 Enterprise LTSC 2024");
            File.WriteAllText(Ini,
                "[Publisher]\nCurrentPublisher=WiFi1\n[WiFi1]\nFriendlyName=Intel(R) Wi-Fi 6E AX211\n");
            // Wi-Fi-T2 is added without a wlan field while its link is still down, so status stays
            // OFF.
            s["devices"] += "class=Net|name=Wi-Fi-T2|ifname=Wi-Fi-T2\n";
            Assert.Contains("Soft WiFi OFF!", Run("status"));
            // A veth end reports up only when its peer is up too, so the peer wft2 is raised
            // first.
            StubState.Ip("link set wft2 up");
            StubState.Ip("link set Wi-Fi-T2 up");
            Assert.Contains("Soft WiFi ON!", Run("status"));
        }

        [Fact]
        public void InProcessApBringsTheVirtualAdapterUp()
        {
            // Points Mono's registry at the state folder, so WiFiApUCO sees the registry values
            // the constructor wrote.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s.Dir, "registry"));
            var ap = new WiFiApUCO();
            ap.InitialWiFiDirectLegacyApObj();
            ap.StartWiFiDirectLegacyAp();
            Assert.Contains("Status=Started", s["wifiap"]);
            // Public status follows the AP: true while it is started, false once it is stopped and
            // released.
            Assert.True(ap.CheckWiFiDirectPublicStatus());
            ap.StopWiFiDirectLegacyAp();
            ap.ReleaseWiFiApObj();
            Assert.False(ap.CheckWiFiDirectPublicStatus());
        }
    }
}
