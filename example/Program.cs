// The host's part, as a console program: fills the device data and settings, runs the chosen
// plugin call in a BackgroundWorker for each device, prints each progress line and the result.
//   Example.exe firmware UPF_EXTRACT_FOLDER ADDRESS:TYPE...
//   Example.exe boot BOOT_EXTRACT_FOLDER FIRMWARE_EXTRACT_FOLDER ADDRESS:TYPE...
//   Example.exe clone CLONE_FILE ADDRESS:TYPE...
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Evritor.CommonServices;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;

namespace Example
{
    public static class Program
    {
        // The comms config password the stand-in devices start with.
        private const string PassCode = "1234";

        public static int Main(string[] args)
        {
            int devicesFrom = args.Length > 0 && args[0] == "boot" ? 3 : 2;
            // At least one device argument is needed, so args.Length must be greater than
            // devicesFrom. An unknown verb also ends here, with exit code 2.
            if (args.Length <= devicesFrom || (args[0] != "firmware" && args[0] != "boot" && args[0] != "clone"))
            {
                Console.WriteLine("usage: Example.exe firmware UPF_EXTRACT_FOLDER ADDRESS:TYPE...");
                Console.WriteLine("       Example.exe boot BOOT_EXTRACT_FOLDER FIRMWARE_EXTRACT_FOLDER ADDRESS:TYPE...");
                Console.WriteLine("       Example.exe clone CLONE_FILE ADDRESS:TYPE...");
                return 2;
            }
            // Creates the process's WPF Application object before any plugin call runs, so
            // Application.Current is set.
            new Application();
            // This must be set before RunWorkerAsync, because the worker takes the current context
            // when it starts. Its ProgressChanged and RunWorkerCompleted handlers then run inside
            // the plugin's own calls.
            SynchronizationContext.SetSynchronizationContext(new ImmediateSynchronizationContext());

            // The folder ends with a separator because VerifyUserConfigSettings rejects a clone
            // folder that does not.
            string cloneFolder = Path.Combine(Environment.CurrentDirectory, "clones") + Path.DirectorySeparatorChar;
            // This does nothing when the folder already exists. It makes sure the existence check
            // in VerifyUserConfigSettings passes.
            Directory.CreateDirectory(cloneFolder);
            UserConfigSettings userConfigSettings = new UserConfigSettings { CloneFileSavePath = cloneFolder };

            // The &= below always calls Run, so every device is tried. Once one device fails, the
            // flag stays false.
            bool allSuccessful = true;
            foreach (string device in args.Skip(devicesFrom))
            {
                string[] addressAndType = device.Split(':');
                FirmwareUpgradeData firmwareUpgradeData = new FirmwareUpgradeData { PassCode = PassCode };
                firmwareUpgradeData.DeviceInfo.IP = addressAndType[0];
                firmwareUpgradeData.DeviceInfo.Type = addressAndType.Length > 1 ? addressAndType[1] : string.Empty;
                // The version is read before the upgrade starts. It is empty when the device
                // cannot be loaded or read.
                firmwareUpgradeData.DeviceInfo.FW = ReadDeviceVersion(addressAndType[0]);
                if (args[0] == "clone")
                {
                    // Clone mode loads a new configuration from the given file and keeps the
                    // device's own comms parameters.
                    firmwareUpgradeData.ConfigOptions = ConfigOptions.CC_NEWCONFIGURATION;
                    firmwareUpgradeData.CloneFile = args[1];
                    firmwareUpgradeData.RetainDeviceCommsParameter = true;
                }
                else
                {
                    // args[devicesFrom - 1] is the folder just before the devices. For firmware
                    // that is args[1], the upgrade folder; for boot it is args[2], the firmware
                    // folder.
                    firmwareUpgradeData.firmwareupfFilePath = args[devicesFrom - 1];
                    firmwareUpgradeData.bootupfFilePath = args[0] == "boot" ? args[1] : string.Empty;
                }
                allSuccessful &= Run(args, firmwareUpgradeData, userConfigSettings);
            }
            // Exit code 0 means every device succeeded, 1 means at least one failed, and 2 (above)
            // is a usage error.
            return allSuccessful ? 0 : 1;
        }

        /// <summary>
        /// Runs one plugin call for one device on a BackgroundWorker and blocks until it completes.
        /// After a failure it prints the log lines that progress reporting did not already show.
        /// </summary>
        private static bool Run(string[] args, FirmwareUpgradeData firmwareUpgradeData, UserConfigSettings userConfigSettings)
        {
            string ip = firmwareUpgradeData.DeviceInfo.IP;
            Console.WriteLine("[{0}] {1} of {2} at version {3}", ip, args[0], firmwareUpgradeData.DeviceInfo.Type, firmwareUpgradeData.DeviceInfo.FW);
            UIFirmwareupgradedata uiFirmwareData = new UIFirmwareupgradedata();
            // Collects each progress text that was printed, so the failure log below skips
            // repeats.
            HashSet<string> shown = new HashSet<string>();
            bool result = false;

            BackgroundWorker backgroundWorker = new BackgroundWorker { WorkerReportsProgress = true };
            backgroundWorker.ProgressChanged += (sender, e) =>
            {
                // The text is read from uiFirmwareData when the report runs. With the immediate
                // context, that is during the plugin's own ReportProgress call.
                shown.Add(uiFirmwareData.Progressinfo);
                Console.WriteLine("[{0}] {1,3}% {2}", ip, e.ProgressPercentage, uiFirmwareData.Progressinfo);
            };
            backgroundWorker.DoWork += (sender, e) =>
            {
                // firmware passes args[1] as the extracted upgrade folder. boot passes args[1] and
                // args[2] as the boot and firmware folders.
                if (args[0] == "firmware")
                {
                    result = new IFirmwareUpgradePlugin().Perform_FirmwareUpgrade(firmwareUpgradeData, args[1], backgroundWorker, uiFirmwareData, userConfigSettings);
                }
                else if (args[0] == "clone")
                {
                    result = new IFirmwareUpgradePlugin().Perform_CloneFileLoad(firmwareUpgradeData, backgroundWorker, uiFirmwareData, userConfigSettings);
                }
                else
                {
                    result = new IBootUpgradePlugin().Perform_BootUpgrade(firmwareUpgradeData, backgroundWorker, uiFirmwareData, args[1], args[2], userConfigSettings);
                }
            };
            // DoWork sets result before RunWorkerCompleted fires, so result is final once WaitOne
            // returns. This also makes the devices run one at a time.
            ManualResetEvent done = new ManualResetEvent(false);
            backgroundWorker.RunWorkerCompleted += (sender, e) => done.Set();
            backgroundWorker.RunWorkerAsync();
            done.WaitOne();

            if (!result)
            {
                // LogItems is split on '\n'. Empty lines and lines already shown as progress are
                // skipped.
                foreach (string logItem in firmwareUpgradeData.LogItems.Split('\n').Where(line => line.Length > 0 && !shown.Contains(line)))
                {
                    Console.WriteLine("[{0}] log: {1}", ip, logItem);
                }
            }
            Console.WriteLine("[{0}] Result: {1}", ip, result ? "successful" : "UNSUCCESSFUL");
            return result;
        }

        /// <summary>
        /// The version the host finds the device at: FW_UPGRADE in firmware upgrade mode.
        /// </summary>
        private static string ReadDeviceVersion(string ip)
        {
            // Any failure to load the device or read either register gives an empty version.
            EurombusOPCService eurombusOPCService = new EurombusOPCService();
            string mode;
            string version;
            if (!eurombusOPCService.LoadtheDevice(ip) || !eurombusOPCService.ReadValueFromDevice("Instrument.Mode", out mode) || !eurombusOPCService.ReadValueFromDevice("Instrument.Version", out version))
            {
                return string.Empty;
            }
            // Clears the loaded device once both values have been read.
            eurombusOPCService.AutomaticallyUnloadDevice(false);
            // The register holds major times 100 plus minor. For example, 1234 gives "12.34" and
            // 305 gives "3.05". Mode "2" gives FW_UPGRADE instead of a version.
            int versionNumber = int.Parse(version);
            return mode == "2" ? "FW_UPGRADE" : (versionNumber / 100) + "." + (versionNumber % 100).ToString("00");
        }
    }
}
