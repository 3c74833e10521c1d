/*
 * Exercises the upgrade rules class by class: version formatting, the upgrade steps chosen from
 * the package and device versions, the compatibility check, the checks on a package folder, the
 * plugin's early refusals, and how HttpManager tells a garbled status reply from no reply. The
 * last test starts its own one-shot TCP listener to answer as the device's web server.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Evritor.CommonServices;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;
using Xunit;

namespace UpgradePluginContract.Tests
{
    public class UpgradeRuleTests
    {
        [Fact]
        public void VersionsAreFormattedAsMajorMinor()
        {
            UnPackAndVerifyUpgrades unPackAndVerifyUpgrades = new UnPackAndVerifyUpgrades();

            // The minor part is padded to two digits and the build part dropped, so 2.1.0017 gives
            // 2.01. A leading V is stripped, and a string that holds no version gives an empty
            // result.
            Assert.Equal("2.01", unPackAndVerifyUpgrades.GetFormattedMajorMinorVersion("2.1.0017"));
            Assert.Equal("2.10", unPackAndVerifyUpgrades.GetFormattedMajorMinorVersion("V2.10"));
            Assert.Equal("", unPackAndVerifyUpgrades.GetFormattedMajorMinorVersion("FW_UPGRADE"));
        }

        [Fact]
        public void UpgradeStepsFollowThePackageVersionAgainstTheDeviceVersion()
        {
            HandleUpgradeOptions handleUpgradeOptions = new HandleUpgradeOptions();
            IniFileAvailableUpgradeData package = new IniFileAvailableUpgradeData { DeviceVersion = "2.05", FirmwareFile = "firmware.bin", DeviceFile = "device.bin" };

            // Package 2.05 against a device at 2.04, 2.10, 2.05 and in upgrade mode. A newer
            // package needs both images, an older one counts as a downgrade, the same version
            // needs no device upgrade, and a device in upgrade mode needs the device image.
            UpgradeOptions newer = handleUpgradeOptions.UpdateUpgradeOptions(package, "2.04");
            UpgradeOptions older = handleUpgradeOptions.UpdateUpgradeOptions(package, "2.10");
            UpgradeOptions same = handleUpgradeOptions.UpdateUpgradeOptions(package, "2.05");
            UpgradeOptions inUpgradeMode = handleUpgradeOptions.UpdateUpgradeOptions(package, "FW_UPGRADE");

            Assert.True(newer.FirmwareUpgradeRqd && newer.DeviceUpgradeRqd && !newer.DeviceDowngrade);
            Assert.True(!older.DeviceUpgradeRqd && older.DeviceDowngrade);
            Assert.True(!same.DeviceUpgradeRqd && !same.DeviceDowngrade);
            Assert.True(inUpgradeMode.DeviceUpgradeRqd);
        }

        [Fact]
        public void CompatibilityRefusesUnknownVersionsAndFirmwareUpgradeModeUnlessAllowed()
        {
            EvritorDeviceUpgradeCompatibility compatibility = new EvritorDeviceUpgradeCompatibility();
            IniFileAvailableUpgradeData package = new IniFileAvailableUpgradeData { DeviceType = "Mini8", DeviceVersion = "2.05" };
            // message and extendedLimits are passed by ref and reused across the three calls.
            string message = "";
            bool extendedLimits = false;

            // The fourth argument is the allowance the test name refers to. With it false, both an
            // unrecognised version and FW_UPGRADE are refused with a message; set to true,
            // FW_UPGRADE is accepted.
            Assert.False(compatibility.IstheDeviceVersionandUPFFileCompatible(Host.Device("127.0.0.1", "Mini8", "unknown"), package, false, false, ref message, ref extendedLimits, false));
            Assert.Contains("not recognised", message);
            Assert.False(compatibility.IstheDeviceVersionandUPFFileCompatible(Host.Device("127.0.0.1", "Mini8", "FW_UPGRADE"), package, false, false, ref message, ref extendedLimits, false));
            Assert.Contains("firmware upgrade mode", message);
            Assert.True(compatibility.IstheDeviceVersionandUPFFileCompatible(Host.Device("127.0.0.1", "Mini8", "FW_UPGRADE"), package, false, true, ref message, ref extendedLimits, false));
        }

        [Fact]
        public void PackageFolderMustHoldOneIniAndTheImagesItNames()
        {
            UnPackAndVerifyUpgrades unPackAndVerifyUpgrades = new UnPackAndVerifyUpgrades();
            string twoInis = Host.Package("Mini8", "2.05");
            // A second ini beside the one Package writes leaves extraction with no single ini, and
            // it returns null.
            File.WriteAllText(Path.Combine(twoInis, "other.ini"), "DeviceType=Mini8\n");
            string emptyImage = Host.Package("Mini8", "2.05");
            // The ini still names device.bin, but the file is emptied after signing, so verifying
            // the unpacked files fails.
            File.WriteAllText(Path.Combine(emptyImage, "device.bin"), "");

            Assert.Null(unPackAndVerifyUpgrades.ExtractIniFileUpgradeData(twoInis));
            Assert.False(unPackAndVerifyUpgrades.VerifyUnPackedFiles(emptyImage, unPackAndVerifyUpgrades.ExtractIniFileUpgradeData(emptyImage)));
        }

        [Fact]
        public void UpgradeRefusesOptionsAndSettingsItCannotWorkWith()
        {
            string package = Host.Package("Mini8", "2.05");
            UserConfigSettings noSeparator = new UserConfigSettings { CloneFileSavePath = Host.Folder() };
            FirmwareUpgradeData notValid = Host.Device("127.0.0.1", "Mini8");
            // NotValid marks a record with no configuration option chosen.
            notValid.ConfigOptions = ConfigOptions.NotValid;
            FirmwareUpgradeData device = Host.Device("127.0.0.1", "Mini8");

            // Points at a subfolder that was never created.
            Assert.False(Host.Run((worker, ui) => new IFirmwareUpgradePlugin().Perform_FirmwareUpgrade(device, Path.Combine(package, "missing"), worker, ui, Host.Settings())));
            Assert.Contains("Upgrade file folder not found", device.LogItems);
            Assert.False(Host.Run((worker, ui) => new IFirmwareUpgradePlugin().Perform_FirmwareUpgrade(notValid, package, worker, ui, Host.Settings())));
            Assert.Contains("No configuration option selected", notValid.LogItems);
            // Clears the log from the first run so the next Contains checks only the clone folder
            // message.
            device.LogItems = "";
            // Host.Folder returns a path without a trailing separator, which is the case under
            // test here.
            Assert.False(Host.Run((worker, ui) => new IFirmwareUpgradePlugin().Perform_FirmwareUpgrade(device, package, worker, ui, noSeparator)));
            Assert.Contains("The clone file folder must end with a path separator", device.LogItems);
        }

        [Fact]
        public void UnreadableStatusIsToldApartFromNoStatus()
        {
            HttpManager httpManager = new HttpManager();
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.51"), 80);
            listener.Start();
            new Thread(() =>
            {
                using (Socket connection = listener.AcceptSocket())
                {
                    // Reads the request once, replies 200 with a nine-byte body that is not a
                    // status, then closes the connection.
                    connection.Receive(new byte[4096]);
                    connection.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 9\r\nConnection: close\r\n\r\n<garbage>"));
                }
            }) { IsBackground = true }.Start();

            DeviceStatus unreadable = httpManager.GetDeviceStatusWithAutoRetries("127.0.0.51", 1);
            // With the listener stopped, the second call finds nothing at the address, which is
            // the no-status case.
            listener.Stop();
            DeviceStatus none = httpManager.GetDeviceStatusWithAutoRetries("127.0.0.51", 1);

            // An unreadable reply counts as invalid data and not as valid; no reply counts as
            // neither. That difference is how the two cases are told apart.
            Assert.True(httpManager.IsHTTPDeviceStatusReturningInvalidData(unreadable));
            Assert.False(httpManager.IsHTTPDeviceStatusValid(unreadable));
            Assert.False(httpManager.IsHTTPDeviceStatusValid(none));
            Assert.False(httpManager.IsHTTPDeviceStatusReturningInvalidData(none));
        }
    }
}
