/*
 * Supplies what a host application hands to an upgrade plugin: a device record, settings with a
 * clone folder, an extract folder holding a signed package, and a way to run one plugin call on a
 * BackgroundWorker and wait for its result. Every folder Host creates comes from Folder, so each
 * call gets a fresh directory under the temp path and tests share no files. Package and
 * Configuration fix the formats the other test files check against: the ini keys and signature,
 * and the order of the five configuration values.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using Evritor.UpgradeUtility;
using Stubs;

namespace UpgradePluginContract.Tests
{
    /// <summary>
    /// The host's part for the tests: its application object, the device data and settings it
    /// fills, the upgrade packages it is handed, and the BackgroundWorker it runs a plugin call on.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Made once, together with the static class. WPF allows only one Application per
        /// AppDomain, so it must not be created per test.
        /// </summary>
        private static readonly Application _application = new Application();

        /// <summary>
        /// Resolves an example folder four levels above the test binaries' directory. Tests read
        /// the sample firmware-upf package from it.
        /// </summary>
        public static readonly string Samples = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example"));

        /// <summary>
        /// Fills only what the tests need: address, type, pass code 1234 and a version string. The
        /// version is 2.00 unless one is given, and it can also be a marker such as FW_UPGRADE or
        /// unknown.
        /// </summary>
        public static FirmwareUpgradeData Device(string ip, string type, string version = "2.00")
        {
            FirmwareUpgradeData firmwareUpgradeData = new FirmwareUpgradeData { PassCode = "1234" };
            firmwareUpgradeData.DeviceInfo.IP = ip;
            firmwareUpgradeData.DeviceInfo.Type = type;
            firmwareUpgradeData.DeviceInfo.FW = version;
            return firmwareUpgradeData;
        }

        public static UserConfigSettings Settings()
        {
            // The trailing separator matters. The upgrade refuses a clone folder without one, and
            // tests build clone file paths by plain concatenation.
            return new UserConfigSettings { CloneFileSavePath = Folder() + Path.DirectorySeparatorChar };
        }

        public static string Folder()
        {
            // A GUID in N format gives a new 32-hex-digit folder name on every call.
            string folder = Path.Combine(Path.GetTempPath(), "upgrade-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// An extract folder with a signed ini; the device image may carry another version than the ini.
        /// </summary>
        public static string Package(string type, string version, string deviceImageVersion = null)
        {
            string folder = Folder();
            byte[] firmware = Encoding.ASCII.GetBytes(version + "\nfirmware image\n");
            // Each image starts with its version line. Package("Mini8", "2.05", "2.04") writes a
            // device image starting with 2.04 under an ini whose versions both say 2.05.
            byte[] device = Encoding.ASCII.GetBytes((deviceImageVersion ?? version) + "\ndevice image\n");
            File.WriteAllBytes(Path.Combine(folder, "firmware.bin"), firmware);
            File.WriteAllBytes(Path.Combine(folder, "device.bin"), device);
            byte[] images = new byte[firmware.Length + device.Length];
            firmware.CopyTo(images, 0);
            device.CopyTo(images, firmware.Length);
            // The signature is SHA-256 over firmware.bin followed by device.bin, written as
            // uppercase hex with the dashes removed.
            string signature = BitConverter.ToString(SHA256.Create().ComputeHash(images)).Replace("-", "");
            File.WriteAllText(Path.Combine(folder, type + ".ini"), "DeviceType=" + type + "\nAvailableVersion=" + version + "\nDeviceVersion=" + version
                + "\nIDMname=" + type + "_IDM\nFirmwareFile=firmware.bin\nDeviceFile=device.bin\nSignature=" + signature + "\n");
            return folder;
        }

        public static string CopyOf(string folder)
        {
            string copy = Folder();
            // Copies only top-level files; subfolders of the source are not copied.
            foreach (string file in Directory.GetFiles(folder))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }
            return copy;
        }

        /// <summary>
        /// The stand-in's comms then configuration values, as a clone file holds them.
        /// </summary>
        public static ushort[] Configuration(StandInDevice standIn)
        {
            // The order is UnitId, Timeout, Setpoint, ProportionalBand, Threshold, the same order
            // the tests use for expected arrays and clone file lines.
            return new[] { standIn["Comms.UnitId"], standIn["Comms.Timeout"], standIn["Loop.Setpoint"], standIn["Loop.ProportionalBand"], standIn["Alarm.Threshold"] };
        }

        public static bool Run(Func<BackgroundWorker, UIFirmwareupgradedata, bool> pluginCall)
        {
            bool result = false;
            // Lets the plugin call ReportProgress on the worker it receives; with
            // WorkerReportsProgress false, ReportProgress throws.
            BackgroundWorker backgroundWorker = new BackgroundWorker { WorkerReportsProgress = true };
            // The plugin runs on a thread-pool thread with a new UIFirmwareupgradedata. If it
            // throws, BackgroundWorker catches the exception and result stays false.
            backgroundWorker.DoWork += (sender, e) => result = pluginCall(backgroundWorker, new UIFirmwareupgradedata());
            ManualResetEvent done = new ManualResetEvent(false);
            backgroundWorker.RunWorkerCompleted += (sender, e) => done.Set();
            backgroundWorker.RunWorkerAsync();
            // Blocks until RunWorkerCompleted fires, so result is read only after the plugin call
            // has ended, whether it returned or threw.
            done.WaitOne();
            return result;
        }
    }
}
