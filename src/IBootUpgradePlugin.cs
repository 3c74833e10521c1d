/*
 * Runs a combined boot upgrade for a device plugin built on ICommonUpgradePlugin. It checks the
 * boot and firmware packages, unpacks both, and checks the boot package against the device. It
 * then drives the device through a fixed sequence of firmware, boot, application and firmware
 * sends, with resets and status checks in between. Perform_BootUpgrade fills shared base-class
 * fields (extract paths, UI data, unpacked ini data, upgrade options) that the later helper calls
 * depend on, so that setup must come before any check or send. Preparation failures, a failed
 * config-mode load and a failed boot send end the run with false; later failures are logged and
 * the run goes on.
 */
using Evritor.CommonServices;
using Evritor.UpgradeUtility;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
namespace Evritor.UpgradePluginContract
{
    /// <summary>
    /// Reports boot upgrade support and supplies the boot upgrade sequence and the boot package
    /// compatibility check; all three are virtual, so a subclass can replace any of them.
    /// </summary>
    public class IBootUpgradePlugin : ICommonUpgradePlugin
    {
        /// <summary>
        /// Always true here, so the not-supported branch at the start of Perform_BootUpgrade is
        /// reached only when a subclass overrides this to return false.
        /// </summary>
        protected override bool DeviceSupports_BootUpgrade()
        {
            return true;
        }

        /// <summary>
        /// Returns true only when FinalUnloadAndTidyUp succeeds at the end; every early return and
        /// any exception give false. bootUpgradeFilePath is the boot package's extract folder and
        /// firmwareUpgradeFilePath the firmware package's. The boot package supplies the step-1
        /// firmware file and boot.upg; the firmware package supplies the application file and the
        /// final firmware file.
        /// </summary>
        public virtual bool Perform_BootUpgrade(FirmwareUpgradeData firmwareUpgradeDeviceInfo, BackgroundWorker backgroundWorker,
                                                UIFirmwareupgradedata uiFirmwareData, string bootUpgradeFilePath,
                                                string firmwareUpgradeFilePath, UserConfigSettings userConfigSettings)
        {
            try
            {
                if (DeviceSupports_BootUpgrade() == false)
                {
                    LogManager.WriteMessage("Error. " + GetUpgradeName() +
                                            ": Not Supported");
                    //Add Log entry so user can see
                    Application.Current.Dispatcher.Invoke(new System.Action(() =>
                        {
                            firmwareUpgradeDeviceInfo.LogItems += "Error. " + GetUpgradeName() + ": Not Supported" + "\n";
                        }));
                    return false;
                }
                string tempLogMessage = string.Empty;

                // Hands the arguments to the base class before anything else; from here on the
                // code reads fields such as _firmwareUpgradeDeviceInfo and _userConfigSettings as
                // well as the parameters.
                InitializeCommonVariables(firmwareUpgradeDeviceInfo, backgroundWorker, uiFirmwareData, userConfigSettings);
                _firmwareUPFExtractPath = firmwareUpgradeFilePath;
                _bootUPFExtractPath = bootUpgradeFilePath;

                _uiFirmwareUpgradeData = uiFirmwareData;
                // Returns false without writing any log line when a required service or the device
                // data is missing, so the caller sees only the false result.
                if (_eurombusOPCService == null || _httpManager == null || firmwareUpgradeDeviceInfo == null || _firmwareCompatibility == null)
                {
                    return false;
                }

                // The same service check is applied to both package paths in turn, boot first,
                // with the device's cloning capability passed through; progress stays at 5 percent
                // during this part of preparation.
                tempLogMessage = "Boot Upgrade Preparation: Verifying Upgrade files";
                UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                LogManager.WriteMessage(tempLogMessage);

                //Checks that the File is not Empty, overall file size, Checks the Human Check string and possibly others
                if (_eurombusOPCService.VerifyUpgradeOptionsParameters("Boot Upgrade Preparation", firmwareUpgradeDeviceInfo,
                                                                       _bootUPFExtractPath, DeviceSupports_Cloning()) == false)
                {
                    tempLogMessage = "Boot Upgrade Preparation: **** Please check boot upgrade options and try again ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                    LogManager.WriteMessage(tempLogMessage);

                    return false;
                }

                //Checks that the File is not Empty, overall file size, Checks the Human Check string and possibly others
                if (_eurombusOPCService.VerifyUpgradeOptionsParameters("Boot Upgrade Preparation", firmwareUpgradeDeviceInfo,
                                                                       _firmwareUPFExtractPath, DeviceSupports_Cloning()) == false)
                {
                    tempLogMessage = "Boot Upgrade Preparation: **** Please check firmware upgrade options and try again ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                    LogManager.WriteMessage(tempLogMessage);

                    return false;
                }

                // Runs only after both packages pass; it checks the user configuration settings
                // through the same service.
                if (_eurombusOPCService.VerifyUserConfigSettings("Boot Upgrade Preparation", _firmwareUpgradeDeviceInfo, _userConfigSettings) == false)
                {
                    tempLogMessage = "Boot Upgrade Preparation: **** Please check and try again ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                    LogManager.WriteMessage(tempLogMessage);
                    return false;
                }

                // Each empty-path failure writes two log lines, first the cause and then the
                // instruction to the user, both at the same progress value.
                if (string.IsNullOrEmpty(bootUpgradeFilePath))
                {
                    tempLogMessage = "Boot Upgrade Preparation: **** Boot Upgrade File Path is Empty ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                    LogManager.WriteMessage(tempLogMessage);

                    tempLogMessage = "Boot Upgrade Preparation: **** Please enter valid Boot Upgrade upf file and try again ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                    LogManager.WriteMessage(tempLogMessage);
                    return false;
                }

                // Tests the field, which holds firmwareUpgradeFilePath from the assignment above,
                // so it gives the same answer as testing the parameter.
                if (string.IsNullOrEmpty(_firmwareUPFExtractPath))
                {
                    tempLogMessage = "Boot Upgrade Preparation: **** Firmware Upgrade File Path is Empty ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                    LogManager.WriteMessage(tempLogMessage);

                    tempLogMessage = "Boot Upgrade Preparation: **** Please enter valid Firmware Upgrade upf file and try again ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 5);
                    LogManager.WriteMessage(tempLogMessage);
                    return false;
                }

                // The boot package is unpacked before the firmware package, so a failure here
                // stops the run before the firmware package is unpacked; progress moves to 10
                // percent for these messages.
                if (UnPackAndVerifyBootUPFfile() == false)
                {
                    tempLogMessage = "Boot Upgrade Preparation: **** Unpacked Boot Upgrade upf file unsuccessful ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 10);
                    LogManager.WriteMessage(tempLogMessage);

                    tempLogMessage = "Boot Upgrade Preparation: **** Please enter valid Boot Upgrade upf file and try again ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 10);
                    LogManager.WriteMessage(tempLogMessage);
                    return false;
                }

                // Unpacking must also leave the boot ini data set; if it is null after a reported
                // success, the run still ends, with no log line.
                if (_iniFileAvailableBootUpgradeData == null)
                {
                    return false;
                }

                if (UnPackAndVerifyFirmwareUPFfile() == false)
                {
                    tempLogMessage = "Boot Upgrade Preparation: **** Unpacked Firmware Upgrade upf file unsuccessful ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 10);
                    LogManager.WriteMessage(tempLogMessage);

                    tempLogMessage =
                        "Boot Upgrade Preparation: **** Please enter valid Firmware Upgrade upf file and try again ****";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 10);
                    LogManager.WriteMessage(tempLogMessage);
                    return false;
                }

                // Same rule for the firmware package: its ini data supplies the application and
                // final firmware file names used in later steps.
                if (_iniFileAvailableFirmwareUpgradeData == null)
                {
                    return false;
                }

                // Records the requested upgrades only once both ini data sets are available.
                RecordInformationAboutRequestedUpgrades("Boot Upgrade Preparation", 5);


                // The upgrade options are built from the boot package's ini data and the device's
                // current FW value, not from the firmware package.
                _upgradeOptions = _handleUpgradeOptions.UpdateUpgradeOptions(_iniFileAvailableBootUpgradeData,
                                                                                        firmwareUpgradeDeviceInfo.DeviceInfo.FW);
                if (_upgradeOptions == null)
                {
                    return false;
                }

                //Confirm the boot upgrade file is compatible with this device plugin
                // this should also ensure that the device and boot uprgade files are from the same device family
                tempLogMessage = "Boot Upgrade Preparation: Checking boot file compatibility";
                UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 7);
                LogManager.WriteMessage(tempLogMessage);
                // The device is loaded and put into config mode by the next call, so when the boot
                // file is rejected only the OPC server is unloaded.
                if (!IsTheBootFileCompatible(firmwareUpgradeDeviceInfo, _iniFileAvailableBootUpgradeData))
                {
                    _eurombusOPCService.UnLoadOPCServer();
                    return false;
                }

                //Load EMBus and check and device along with putting into config mode
                if (LoadEuroMBusCheckIDMLoadDevicePutIntoConfigMode("Boot Upgrade Preparation", 5,
                                                                    firmwareUpgradeDeviceInfo.IsInFirmwareUpgradeMode() ==
                                                                    false, true, true, true, true, true, true) == false)
                {
                    //Fail!!
                    _eurombusOPCService.AutomaticallyUnloadDevice(false);
                    // The device is unloaded before the OPC server, the same order used after a
                    // failed boot send. The third argument to the load call is true only when the
                    // device is not already in firmware upgrade mode.
                    _eurombusOPCService.UnLoadOPCServer();
                    return false;
                }

                //
                //******** 1. Do Major Firmware Upgrade
                //
                if (Send_Firmware_Upgrade_To_Device("firmware", _bootUPFExtractPath,
                                                    _iniFileAvailableBootUpgradeData.FirmwareFile, firmwareUpgradeDeviceInfo,
                                                    "Boot Upgrade Step 1: Special Firmware Upgrade", 30))
                {
                    // The step-1 send's result only decides whether to pause for one second; a
                    // failed send does not stop the run, which goes on to the status check and the
                    // boot send.
                    Thread.Sleep(1000);
                }


                //
                //******** 2. Check device status, then send the boot upgrade
                //
                CheckDeviceStatus_ConfirmHTTPEnabledNotInFUMode("Boot Upgrade Step 2: Checking " + GetDeviceName() + " status", 34);

                // The boot image is read from the boot package's extract path as boot.upg.
                if (Send_Boot_Upgrade_To_Device(_bootUPFExtractPath + "\\boot.upg", firmwareUpgradeDeviceInfo,
                                                uiFirmwareData, "Boot Upgrade Step 2: Boot Upgrade", 35) == false)
                {
                    //Fail!!
                    _eurombusOPCService.AutomaticallyUnloadDevice(false);
                    // This is the only send whose failure ends the run; it unloads the device and
                    // the OPC server just as a failed config-mode load does.
                    _eurombusOPCService.UnLoadOPCServer();
                    return false;
                }

                // Waits five seconds after the boot image is sent, then makes sure the device is
                // in firmware upgrade mode before the application send.
                Thread.Sleep(5000);
                PutDeviceInFirmwareUpgradeModeIfNotAlready(_firmwareUpgradeDeviceInfo, "Boot Upgrade Step 2", 35);


                //
                //******** 3. Do minor Firmware Upgrade
                //
                if (Send_Firmware_Upgrade_To_Device("device", _firmwareUPFExtractPath,
                                                    _iniFileAvailableFirmwareUpgradeData.DeviceFile, firmwareUpgradeDeviceInfo,
                                                    "Boot Upgrade Step 3: Application Upgrade", 50) == false)
                {
                    // A failed application send is logged at 52 percent and the run continues to
                    // the reset.
                    tempLogMessage =
                        "Boot Upgrade Step 3: Application Upgrade: Unsuccessful - continuing as subsequent steps may be successful";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 52);
                    LogManager.WriteMessage(tempLogMessage);

                }

                //
                //******** 4. Reset to exit the Firmware upgrade part
                //

                ResetDeviceUsingHTTPAndWait("Boot Upgrade Step 3: Rebooting", 55);

                // After the reboot HTTP is expected to be disabled; a different state is logged at
                // 59 percent and the run continues.
                if (CheckDeviceStatus_ConfirmHTTPDisabled("Boot Upgrade Step 3: Checking " + GetDeviceName() + " status", 59) ==
                    false)
                {
                    tempLogMessage = "Boot Upgrade Step 3: " + GetDeviceName() +
                                     " is in the wrong state - continuing anyway in case subsequent steps succeed";
                    UpdateLogInfoAndProgressInfo(tempLogMessage, tempLogMessage, 59);
                    LogManager.WriteMessage(tempLogMessage);
                }


                // If the first password check fails, it is called once more with the same
                // arguments; the second result is not checked, so the run goes on either way.
                if (EnsureDeviceCommsConfigPasswordIsSetup("Boot Upgrade Step 3: Checking Comms Config Password", 60) == false)
                {
                    EnsureDeviceCommsConfigPasswordIsSetup("Boot Upgrade Step 3: Checking Comms Config Password", 60);
                }

                // Devices that report they stay uninitialised at the end skip the reload and the
                // EnsureExitQuickCode call.
                if (DeviceSupports_LeaveDeviceInUninitialisedStateAtEndOfUpgrade() == false)
                {
                    IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice("Boot Upgrade Step 3", 62, true);
                    EnsureExitQuickCode("Boot Upgrade Step 3", 65);
                }

                //
                //*******  5.0 *******We go into config mode again and upgrade the firmware again
                //
                _eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo);

                // Config mode and the HTTP server are set up again so the firmware package's own
                // firmware file can be sent; the results of these calls and of the send are not
                // checked.
                _eurombusOPCService.EnableHTTPServer(_firmwareUpgradeDeviceInfo, true);

                Send_Firmware_Upgrade_To_Device("firmware", _firmwareUPFExtractPath,
                                                _iniFileAvailableFirmwareUpgradeData.FirmwareFile, firmwareUpgradeDeviceInfo,
                                                "Boot Upgrade Step 4: Firmware Upgrade", 70);

                // Pauses five seconds after the final send before leaving config mode, whose
                // reboot is reported at 75 percent.
                Thread.Sleep(5000);

                //Do reset
                ExitConfigModeAndWait(_firmwareUpgradeDeviceInfo, "Boot Upgrade Step 4: Rebooting", 75);

                // The overall result rests only on this tidy-up; the non-fatal failures logged in
                // steps 1, 3 and 4 do not change it.
                if (FinalUnloadAndTidyUp("Boot Upgrade Step 4", true, true, true, true, true, true))
                {
                    // tempLogMessage still holds the last message set above: the
                    // compatibility-check text, unless a later step logged a warning. It is
                    // written once more before the completion banner.
                    LogManager.WriteMessage(tempLogMessage);
                    LogManager.WriteMessage("******Boot Upgrade Successfully Completed*******");
                    LogManager.WriteMessage("*******************************************************************");
                    return true; //Upgrade was done
                }
                // Only a failed tidy-up leads to this report; every earlier return skips it.
                OnUpgradeFailureReporWhereToFindCloneFile();
                return false; //Upgrade failed
            }
            catch (Exception ex)
            {
                // Any exception from the steps is logged and reported as a plain failure, after
                // the device and the OPC server are unloaded.
                LogManager.WriteErrorLog(GetUpgradeName(), "Perform_BootUpgrade", ex);
                // The service may still be null if the exception came early, and then unloading is
                // skipped. Here the device is unloaded with true, unlike the false used after
                // failed steps.
                if (_eurombusOPCService != null)
                {
                    _eurombusOPCService.AutomaticallyUnloadDevice(true);
                    _eurombusOPCService.UnLoadOPCServer();
                }
                return false;
            }
        }


        /// <summary>
        /// Returns true only when the ini data is present and the compatibility object accepts the
        /// device against the boot package. The warning text and the extended-limits flag it fills
        /// by ref are discarded.
        /// </summary>
        protected virtual bool IsTheBootFileCompatible(FirmwareUpgradeData item,
                                                       IniFileAvailableUpgradeData bootUpgradeIniInformation)
        {
            if (bootUpgradeIniInformation != null)
            {
                EvritorDeviceUpgradeCompatibility deviceFirmwareCompatibility = new EvritorDeviceUpgradeCompatibility();
                if (deviceFirmwareCompatibility != null)
                {
                    // Set from the device's current state and passed to the check, so a device
                    // already in firmware upgrade mode is accepted for a boot package.
                    bool bootIsInFUMode = false;
                    if (item.IsInFirmwareUpgradeMode())
                    {
                        bootIsInFUMode = true; //for Boot FW_UPGRADE is an allowable value
                    }

                    //For UPF files we need to overwride the bootIsInFUMode as FW_UPGRADE is a valid device file value
                    string compatibilityMessageWarning = "";
                    // Every other argument is a fixed literal, so between calls only the device,
                    // the ini data and bootIsInFUMode vary.
                    bool upf_requiring_extended_limits = false;
                    if (
                        deviceFirmwareCompatibility.IstheDeviceVersionandUPFFileCompatible(item,
                                                                                           bootUpgradeIniInformation, true,
                                                                                           bootIsInFUMode,
                                                                                           ref compatibilityMessageWarning, ref upf_requiring_extended_limits, true)) return true;
                }
            }
            // Missing ini data and a rejected compatibility check both give false; the caller then
            // unloads the OPC server and stops.
            return false;
        }
    }
}
