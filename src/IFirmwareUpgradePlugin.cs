using Evritor.CommonServices;
using System;
using System.ComponentModel;
using Evritor.UpgradeUtility;

namespace Evritor.UpgradePluginContract
{
    public class IFirmwareUpgradePlugin : ICommonUpgradePlugin
    {
        /// <summary>
        /// Method Name:   Perform_FirmwareUpgrade
        /// Description:   Execute the Pre-Upgrade, Upgrade, Post Upgrade.  
        ///                This method will be called for an individual device that is being upgraded.
        /// </summary>
        /// <param name="firmwareUpgradeDeviceInfo">FirmwareUpgradedata gives information about the single device that will be upgraded.</param>
        /// <param name="upfExtractFilePath">Path of the extracted upf files.</param>
        /// <param name="backgroundWorker">Background worker sends the GUI to update it about the process performed in the Backgroundworker's dowork function.</param>
        /// <param name="uiFirmwareData">UIFirmwareupgradedata gives information about the information that the user has entered on the user interface and all the devices that are supposed to upgrade going forward with the same user entered information.</param>
        /// <param name="userConfigSettings">Settings configured by the user.</param>
        /// <returns>Boolean denotes whether the firmware upgrade has been performed successfully or not.</returns>
        public virtual bool Perform_FirmwareUpgrade(FirmwareUpgradeData firmwareUpgradeDeviceInfo, string upfExtractFilePath, BackgroundWorker backgroundWorker, UIFirmwareupgradedata uiFirmwareData, UserConfigSettings userConfigSettings)
        {
            bool Result = false;
            // The three stages run strictly in order, and each runs only if the one before it
            // succeeded. The clone file location is reported only when the upgrade or post-upgrade
            // stage fails, not when the pre-upgrade checks fail, because by then the device has
            // already been touched.
            if (Perform_PreUpgrade(firmwareUpgradeDeviceInfo, upfExtractFilePath, backgroundWorker, uiFirmwareData, userConfigSettings))
            {
                if (Execute_Upgrade())
                {
                    if (Perform_PostUpgrade())
                    {
                        Result = true;
                    }
                    else
                    {
                        // The tidy-up uses the preparation label and all flags false, in the same
                        // way for every failure path.
                        FinalUnloadAndTidyUp("Firmware Upgrade Preparation", false, false, false, false, false, false);
                        OnUpgradeFailureReporWhereToFindCloneFile();
                    }
                }
                else
                {
                    FinalUnloadAndTidyUp("Firmware Upgrade Preparation", false, false, false, false, false, false);
                    OnUpgradeFailureReporWhereToFindCloneFile();
                }
            }
            else
            {
                FinalUnloadAndTidyUp("Firmware Upgrade Preparation", false, false, false, false, false, false);
            }

            return Result;
        }

        /// <summary>
        /// Method Name:   Perform_CloneFileLoad
        /// Description:   Execute the Comms Config mode, Perform Load of Clone File
        ///                This method will be called for an individual device that a clone file load is being performed
        /// </summary>
        /// <param name="firmwareUpgradeDeviceInfo">FirmwareUpgradedata gives information about the single device that will be upgraded.</param>
        /// <param name="backgroundWorker">Background worker sends the GUI to update it about the process performed in the Backgroundworker's dowork function.</param>
        /// <param name="uiFirmwareData">UIFirmwareupgradedata gives information about the information that the user has entered on the user interface and all the devices that are supposed to upgrade going forward with the same user entered information.</param>
        /// <param name="userConfigSettings">Settings configured by the user.</param>
        /// <returns>Boolean denotes whether clone file load has been performed successfully or not.</returns>
        public virtual bool Perform_CloneFileLoad(FirmwareUpgradeData firmwareUpgradeDeviceInfo, BackgroundWorker backgroundWorker, UIFirmwareupgradedata uiFirmwareData, UserConfigSettings userConfigSettings)
        {
            bool Result = false;
            string localstrLoginfo = string.Empty;
            string localstrDisplayInfo = string.Empty;

            try
            {
                // This must run first, because every check below reads the fields it fills, such
                // as _firmwareUpgradeDeviceInfo.
                InitializeCommonVariables(firmwareUpgradeDeviceInfo, backgroundWorker, uiFirmwareData, userConfigSettings);

                // 0. Verify device supports cloning
                if (DeviceSupports_Cloning())
                {
                    // 1. Verify info is valid.
                    localstrLoginfo = "Clone File Loading Preparation: Verifying";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 5);
                    LogManager.WriteMessage(localstrLoginfo);

                    // 1 (a)  Verify clone type is new config or new system is OK to load
                    if (_firmwareUpgradeDeviceInfo.ConfigOptions == ConfigOptions.NotValid ||
                        _firmwareUpgradeDeviceInfo.ConfigOptions == ConfigOptions.SettingsAndCalibrationOnly)
                    {
                        localstrLoginfo = "**** Config Option is not valid.  Please select 'UploadNewConfig' to load clone file ****";
                        localstrDisplayInfo = "**** Config Option is not valid.  Please select 'UploadNewConfig' to load clone file ****";
                        UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrDisplayInfo, 10);
                        LogManager.WriteMessage(localstrLoginfo);
                        return false;
                    }

                    // 1 (b)  Verify clone file path exists
                    if (string.IsNullOrEmpty(_firmwareUpgradeDeviceInfo.CloneFile))
                    {
                        localstrLoginfo = "**** Clone file path is Empty.  Please configure valid clone File ****";
                        localstrDisplayInfo = "**** Clone file path is Empty.  Please configure valid clone File ****";
                        UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrDisplayInfo, 10);
                        LogManager.WriteMessage(localstrLoginfo);
                        return false;
                    }
                    else
                    {
                        // As a configured path has been found now check to see if the file really exists
                        if (!System.IO.File.Exists(_firmwareUpgradeDeviceInfo.CloneFile))
                        {
                            localstrLoginfo = "**** Clone file does not exist.  Please configure valid clone File ****";
                            localstrDisplayInfo = "**** Clone file does not exist.  Please configure valid clone File ****";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrDisplayInfo, 10);
                            LogManager.WriteMessage(localstrLoginfo);
                            return false;
                        }
                    }

                    // 2. Load OPC and access device
                    localstrLoginfo = "Clone File Loading Preparation: Loading OPC server";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 10);
                    LogManager.WriteMessage(localstrLoginfo);
                    // The device is put into config mode only when it is not already in firmware
                    // upgrade mode. If loading fails, the device and the OPC server are unloaded
                    // here, because the tidy-up at step 5 is not reached.
                    if (!LoadEuroMBusCheckIDMLoadDevicePutIntoConfigMode("Clone File Loading Preparation", 11, (!(_firmwareUpgradeDeviceInfo.IsInFirmwareUpgradeMode())), false, false, false, false, false, false))
                    {
                        _eurombusOPCService.AutomaticallyUnloadDevice(true);
                        _eurombusOPCService.UnLoadOPCServer();
                        return false;
                    }

                    // 3. Read and possibly modify clone file 
                    if (_firmwareUpgradeDeviceInfo.RetainDeviceCommsParameter && (!(DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration())))
                    {
                        // A Generate New Comms Name for the clone file
                        localstrLoginfo = "Clone File Loading: Changing clone file comms parameter to match " + GetDeviceName();
                        UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 30);
                        LogManager.WriteMessage(localstrLoginfo);
                        // get the original external clone name and store it
                        string OriginalCloneExternalFilename = _firmwareUpgradeDeviceInfo.CloneFile;
                        // B. Generate a clone file name for the 'same' device but with a different comms config so create a new external clone name 
                        _firmwareUpgradeDeviceInfo.CloneFile = GenerateCloneFileName(_firmwareUpgradeDeviceInfo, "-new");
                        // Store the new comms config in the _firmwareUpgradeDeviceInfo.CloneFile so all the rest of the program can use this new external file name.
                        localstrLoginfo = "Clone File Loading: Temporary modified clone file: " + _firmwareUpgradeDeviceInfo.CloneFile;
                        UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 30);
                        LogManager.WriteMessage(localstrLoginfo);

                        // A. Perform the clone file modification
                        _eurombusOPCService.ChangeExternalCloneFileCommsParameterToSyncWithDevice(_firmwareUpgradeDeviceInfo, OriginalCloneExternalFilename, _firmwareUpgradeDeviceInfo.CloneFile);
                    }

                    // 4. Load clone file
                    localstrLoginfo = "Clone File Loading: Performing load of Clone File into " + GetDeviceName();
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 40);
                    LogManager.WriteMessage(localstrLoginfo);
                    string localCloneFile = "Clone File Loading: Path of the clone file: " + _firmwareUpgradeDeviceInfo.CloneFile;
                    UpdateLogInfoAndProgressInfo(localCloneFile, localstrLoginfo, 42);
                    LogManager.WriteMessage(localCloneFile);
                    // This check is reached only if GenerateCloneFileName returned an empty name.
                    // The path was already checked for being non-empty above.
                    if (!string.IsNullOrEmpty(_firmwareUpgradeDeviceInfo.CloneFile))
                    {
                        if (LoadCloneFile(_firmwareUpgradeDeviceInfo.CloneFile, _firmwareUpgradeDeviceInfo))
                        {
                            localstrLoginfo = "Clone File Loading: Successful";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 90);
                            LogManager.WriteMessage("Cloning of the " + GetDeviceName() + " is completd");
                            Result = true;
                        }
                        else
                        {
                            localstrLoginfo = "Clone File Loading: Unsuccessful";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 90);         
                            Result = false;
                        }
                    }
                    else
                    {
                        localstrLoginfo = "Clone File Loading: Clone file is empty: " + _firmwareUpgradeDeviceInfo.CloneFile;
                        UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 90);
                        LogManager.WriteMessage(localstrLoginfo);
                        Result = false;
                    }

                    // 5. Cleanup
                    FinalUnloadAndTidyUp("Clone File Loading", true, false, false, false, false, true);
                    LogManager.WriteMessage(Result ? "****** Clone File Loading Successful *******" : "****** Clone File Loading Unsuccessful *******");
                    LogManager.WriteMessage("*******************************************************************");
                    UpdateLogInfoAndProgressInfo(string.Empty, localstrLoginfo, 100);
                    UpdateLogInfoAndProgressInfo("Please check Log file to confirm the " + GetDeviceName() + " is correctly configured", localstrLoginfo, 100);
                }
                else
                {
                    // Device does not support cloning so exit from compulsory function.
                    localstrLoginfo = "Device type " + GetDeviceName() + " does not support cloning";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 100);
                    LogManager.WriteMessage(localstrLoginfo);
                    Result = false;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteErrorLog(GetUpgradeName(), "Perform_CloneFileLoad", ex);
                if (_eurombusOPCService != null)
                {
                    _eurombusOPCService.AutomaticallyUnloadDevice(true);
                    _eurombusOPCService.UnLoadOPCServer();
                }
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Method Name:   Perform_PreUpgrade
        /// Description:   Check if the device is present and valid.
        ///                Load device in config mode.
        /// </summary>
        /// <returns>Boolean value denoting Pre-Upgrade Successful.</returns>
        public virtual bool Perform_PreUpgrade(FirmwareUpgradeData firmwareUpgradeDeviceInfo, string upfExtractFilePath, BackgroundWorker backgroundWorker, UIFirmwareupgradedata uiFirmwareData, UserConfigSettings userConfigSettings)
        {
            string localstrLoginfo = string.Empty;
            try
            {
                InitializeCommonVariables(firmwareUpgradeDeviceInfo, backgroundWorker, uiFirmwareData, userConfigSettings);
                _firmwareUPFExtractPath = upfExtractFilePath;
                // These are checked after InitializeCommonVariables so that a missing service or
                // missing device info fails quietly, instead of throwing later.
                if (_eurombusOPCService == null || _httpManager == null || _firmwareUpgradeDeviceInfo == null || _firmwareCompatibility == null)
                {
                    return false;
                }
                
                // 1. Check if the entered device options are valid and also check if the upf files are valid
                localstrLoginfo = "Firmware Upgrade Preparation: Verifying upgrade files";
                UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 10);
                if (!_eurombusOPCService.VerifyUpgradeOptionsParameters("Firmware Upgrade Preparation", _firmwareUpgradeDeviceInfo, upfExtractFilePath, DeviceSupports_Cloning()))
                {
                    localstrLoginfo = "Firmware Upgrade Preparation: **** Please check and try again ****";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 10);
                    LogManager.WriteMessage(localstrLoginfo);
                    return false;
                }

                if (!_eurombusOPCService.VerifyUserConfigSettings("Firmware Upgrade Preparation", _firmwareUpgradeDeviceInfo, _userConfigSettings))
                {
                    localstrLoginfo = "Firmware Upgrade Preparation: **** Please check and try again ****";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 10);
                    LogManager.WriteMessage(localstrLoginfo);
                    return false;
                }

                // Unpacking must come before the null check below. It is what fills
                // _iniFileAvailableFirmwareUpgradeData.
                if (!UnPackAndVerifyFirmwareUPFfile())
                {
                    localstrLoginfo = "Firmware Upgrade Preparation: **** Unpacked Firmware Upgrade upf file unsuccessful ****";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 10);
                    LogManager.WriteMessage(localstrLoginfo);
                    localstrLoginfo = "Firmware Upgrade Preparation: **** Please enter valid Firmware Upgrade upf file and try again ****";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 10);
                    LogManager.WriteMessage(localstrLoginfo);
                    return false;
                }

                if (_iniFileAvailableFirmwareUpgradeData == null)
                {
                    localstrLoginfo = "Firmware Upgrade Preparation: Invalid upgrade data";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 10);
                    LogManager.WriteMessage(localstrLoginfo);
                    return false;
                }

                RecordInformationAboutRequestedUpgrades("Firmware Upgrade Preparation", 5);
                // The required upgrade steps are worked out from the package contents against the
                // firmware the device reports now. Execute_Upgrade relies on _upgradeOptions being
                // non-null.
                _upgradeOptions = _handleUpgradeOptions.UpdateUpgradeOptions(_iniFileAvailableFirmwareUpgradeData, _firmwareUpgradeDeviceInfo.DeviceInfo.FW);
                if (_upgradeOptions == null)
                {
                    return false;
                }

                // 2. Check device version and upf file versions are compatible
                localstrLoginfo = "Firmware Upgrade Preparation: Checking Firmware Compatibility";
                UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 15);
                string strLastOPCErrorMessage = "";
                bool LocalGPIOBoardDownloadRqd = false;
                bool LocalIsInFirmwareUpgradeMode = false;
                if (_firmwareUpgradeDeviceInfo.IsInFirmwareUpgradeMode())
                {
                    LocalIsInFirmwareUpgradeMode = true;
                }
                // The compatibility check reports its own errors, so this method only returns.
                if (!_firmwareCompatibility.IstheDeviceVersionandUPFFileCompatible(_firmwareUpgradeDeviceInfo, _iniFileAvailableFirmwareUpgradeData, false, LocalIsInFirmwareUpgradeMode, ref strLastOPCErrorMessage, ref LocalGPIOBoardDownloadRqd, true))
                {
                    // Don't show the compatibility error msg since its already displayed in the IstheDeviceVersionandUPFFileCompatible() function
                    return false;
                }

                // 3. Check if device is available
                return LoadEuroMBusCheckIDMLoadDevicePutIntoConfigMode("Firmware Upgrade Preparation", 20, (!LocalIsInFirmwareUpgradeMode), true, true, true, true, false, true);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Method Name:   Execute_Upgrade
        /// Description:   Perform Firmware Upgrade
        /// </summary>
        /// <returns>Boolean value denoting Firmware Upgrade Successful.</returns>
        public virtual bool Execute_Upgrade()
        {
            try
            {
                string localstrLoginfo = string.Empty;
                bool returnValue = false;
                
                // Up to three attempts, stopping at the first success. The value of record picks
                // the recovery step: 0 means a plain attempt, 1 means a retry after an HTTP reset,
                // and 2 means the last try, which also resets after step 1 and then advises a
                // manual power cycle.
                for (int record = 0; record < 3 && returnValue == false; record++)
                {
                    bool DoTheTFTPFirmwareUpgrade = true;

                    // Check if device in Firmware Upgrade mode
                    if (_upgradeOptions.FirmwareUpgradeRqd == true)
                    {
                        // The status read here is also used after step 1, to decide whether to
                        // force upgrade mode. Because of that, it reflects the device before the
                        // send.
                        DeviceStatus deviceStatus = _httpManager.GetDeviceStatusWithAutoRetries(_firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3);
                        if (_httpManager.IsDeviceInFUPMode(deviceStatus, _firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3))
                        {
                            // On a retry the device may have stayed in upgrade mode after a failed
                            // download, so step 1 is sent again. Only on the first attempt does
                            // upgrade mode count as proof that step 1 already ran.
                            if (record > 0)
                            {
                                // If device is already in firmware upgrade mode then dont skip step 1, because we still may need to do a repeat attempt
                                // Sometimes in error during download the device stays in firmware upgrade mode but we still may need to do the download again.
                                DoTheTFTPFirmwareUpgrade = true;
                            }
                            else
                            {
                                localstrLoginfo = "Firmware Upgrade Step 1: " + GetDeviceName() + " already in Firmware Upgrade Mode - skipping Step 1 Firmware Upgrade";
                                UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 42);
                                LogManager.WriteMessage(localstrLoginfo);
                                DoTheTFTPFirmwareUpgrade = false;
                            }
                        }
                        else
                        {
                            DoTheTFTPFirmwareUpgrade = true;
                        }

                        if (DoTheTFTPFirmwareUpgrade == true)
                        {
                            returnValue = Send_Firmware_Upgrade_To_Device("firmware", _firmwareUPFExtractPath, _iniFileAvailableFirmwareUpgradeData.FirmwareFile, _firmwareUpgradeDeviceInfo, "Firmware Upgrade Step 1", 44);

                            // Can sometimes get an error during Firmware T7 -> T8 where, the upgrade was successful but device not in correct mode to perform device.
                            // By resetting provides the opportunity to force future upgrades after error.                                
                            if (returnValue == true && record < 1 && DoesDeviceSupportCommsConfigPassword() == false)
                            {
                                // Don't bother to PutDeviceInFirmwareUpgradeModeIfNotAlready if have to reset device later. 
                                // Already know does not support device configuration password
                                if (_httpManager.IsHTTPDeviceStatusValid(deviceStatus) && (!_httpManager.IsDeviceInFUPMode(null, _firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3)))
                                {
                                    if (PutDeviceInFirmwareUpgradeModeIfNotAlready(_firmwareUpgradeDeviceInfo, "Firmware Upgrade Step 1", 49) == false)
                                    {
                                        return false;
                                    }
                                }
                            }

                            // If host to device step fails on re-intempt then perform reset device.  
                            if (record > 1)
                            {
                                ResetDeviceUsingHTTPAndWait("Firmware Upgrade Step 1", 49);
                            }
                        } // DoTheTFTPFirmwareUpgrade == true
                    } // _upgradeOptions.FirmwareUpgradeRqd == true

                    // STEP TWO
                    //      - Check for device firmware upgrade
                    //      - Send file if required
                    //      - Skipped when a required step 1 was sent and failed
                    if ((_upgradeOptions.DeviceUpgradeRqd == true || _upgradeOptions.DeviceDowngrade == true) &&
                        (returnValue == true || DoTheTFTPFirmwareUpgrade == false || _upgradeOptions.FirmwareUpgradeRqd == false))
                    {
                        returnValue = Perform_Device_Firmware_Upgrade(_iniFileAvailableFirmwareUpgradeData.DeviceFile, _firmwareUpgradeDeviceInfo, _backgroundWorker, _uiFirmwareUpgradeData);
                    }

                    /// <summary>
                    /// A failure on attempt 0 or 1 resets the device over HTTP before the next try.
                    /// A failure on attempt 2 only advises a manual power cycle, because there is
                    /// no further try.
                    /// </summary>
                    if (returnValue == false)
                    {
                        // Perform span of multple attempts to manage different failure modes.  
                        if (record < 2)
                        {
                            if (record < 1)
                            {
                                // first attempt restart using http
                                localstrLoginfo = "Firmware Upgrade Step 2: Restarting " + GetDeviceName() + " and trying again";
                            }
                            else
                            {
                                localstrLoginfo = "Firmware Upgrade Step 2: Restarting " + GetDeviceName() + " and retrying again using a different process";
                            }
                            
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 40);
                            LogManager.WriteMessage(localstrLoginfo);
                            ResetDeviceUsingHTTPAndWait("Firmware Upgrade Step 2", 41);
                        }
                        else
                        {
                            localstrLoginfo = "Firmware Upgrade Step 2: Try manually power cycling the " + GetDeviceName() + " and trying again";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 52);
                            LogManager.WriteMessage(localstrLoginfo);
                        }
                    }

                } // for

                return returnValue;
            }
            catch (Exception exception)
            {
                LogManager.WriteErrorLog(GetUpgradeName(), "Execute_Upgrade", exception);
                return false;
            }
        }

        /// <summary>
        /// Method Name:   Perform_Device_Firmware_Upgrade
        /// Description:   Perform Device Firmware Upgrade
        /// </summary>
        /// <returns>Boolean value denoting device upgrade Successful.</returns>
        protected virtual bool Perform_Device_Firmware_Upgrade(string firmwarefilename, FirmwareUpgradeData item, BackgroundWorker worker, UIFirmwareupgradedata uiFirmwareData)
        {
            string localstrLoginfo;

            try
            {
                // The device must be in upgrade mode before the TFTP send. If it cannot be put
                // into that mode, this attempt fails, and the caller may reset and retry.
                if (PutDeviceInFirmwareUpgradeModeIfNotAlready(item, "Firmware Upgrade Step 2", 48) == false)
                {
                    return false;
                }

                localstrLoginfo = "Firmware Upgrade Step 2: Sending Device Upgrade to the " + GetDeviceName();
                UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 50);
                LogManager.WriteMessage(localstrLoginfo);

                // Perform Device upgrade
                if (_tftpManager.DoTFTPUpgrade(_firmwareUPFExtractPath, "device", item.DeviceInfo.IP, firmwarefilename, _eurombusOPCService, item, GetDefaultTFTPBlockSize(), GetReduceTFTPBlockSizeOnRetry()))
                {
                    LogManager.WriteMessage("Firmware Upgrade Step 2: Successfully sent Device Upgrade to the " + GetDeviceName());
                    // A reset is needed to bring the device out of upgrade mode. If it is still in
                    // upgrade mode afterwards, the device image did not take.
                    ResetDeviceUsingHTTPAndWait("Firmware Upgrade Step 2", 60);

                    if (_httpManager.IsDeviceInFUPMode(null, item.DeviceInfo.IP, 3))
                    {
                        LogManager.WriteMessage("Firmware Upgrade Step 2: Upgrade is unsuccessful. " + GetDeviceName() + " is in Upgrade Mode now.  Please try again");
                        return false;
                    }

                    // Ensure device comms is restored
                    if (EnsureDeviceCommsConfigPasswordIsSetup("Firmware Upgrade Step 2", 75) == false)
                    {
                        // try again
                        EnsureDeviceCommsConfigPasswordIsSetup("Firmware Upgrade Step 2", 75);
                    }

                    // The result is ignored, and the method reports success once the TFTP send has
                    // worked and the device has left upgrade mode.
                    IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice("Firmware Upgrade Step 2", 78, true);

                    return true;
                }
                else
                {
                    localstrLoginfo = "Firmware Upgrade Step 2: Upgrade unsuccessful - unable to send Device upgrade using TFTP";
                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                    LogManager.WriteMessage(localstrLoginfo);

                    // Determine if the state of the device and advise the user about the kind of error.
                    DeviceStatus deviceStatus = _httpManager.GetDeviceStatusWithAutoRetries(item.DeviceInfo.IP, 3);

                    if (_httpManager.IsHTTPDeviceStatusValid(deviceStatus) == false)
                    {
                        if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(deviceStatus) == true)
                        {
                            localstrLoginfo = "Firmware Upgrade Step 2:The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                            LogManager.WriteMessage(localstrLoginfo);
                        }
                        else
                        {
                            localstrLoginfo = "Firmware Upgrade Step 2:The device is not returning any status information.  Please power-cycle the device and try again";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                            LogManager.WriteMessage(localstrLoginfo);
                        }

                        return false;
                    }
                    else
                    {
                        // A bad firmware status is checked before the device mode. So a device
                        // reporting bad firmware gets the firewall and reboot advice, whatever
                        // mode it is in.
                        if (_httpManager.IsTheFirmwareBad(deviceStatus, "firmware", item.DeviceInfo.IP))
                        {
                            localstrLoginfo = "Firmware Upgrade Step 2: Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                            LogManager.WriteMessage(localstrLoginfo);
                            localstrLoginfo = "Firmware Upgrade Step 2: You may want to also try rebooting your PC and trying again.";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                            LogManager.WriteMessage(localstrLoginfo);
                            localstrLoginfo = "Firmware Upgrade Step 2: Upgrade unsuccessful - the firmware status is bad";
                            UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                            LogManager.WriteMessage(localstrLoginfo);
                            return false;
                        }
                        else
                        {
                            // Still in Fup mode - comms not upgraded
                            if (_httpManager.IsDeviceInFUPMode(deviceStatus, item.DeviceInfo.IP, 3))
                            {
                                localstrLoginfo = "Firmware Upgrade Step 2: Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                                UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                                LogManager.WriteMessage(localstrLoginfo);
                                return false;
                            }
                            else
                            {
                                if (_httpManager.IsDeviceInConfigMode(deviceStatus, item.DeviceInfo.IP, 3))
                                {
                                    localstrLoginfo = "Firmware Upgrade Step 2: Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                                    LogManager.WriteMessage(localstrLoginfo);
                                    localstrLoginfo = "Firmware Upgrade Step 2: You may want to also try rebooting your PC and trying again.";
                                    UpdateLogInfoAndProgressInfo(localstrLoginfo, localstrLoginfo, 80);
                                    LogManager.WriteMessage(localstrLoginfo);
                                    return false;
                                }
                                else
                                {
                                    // it may have got really stuck
                                    // Assume its maybe not going to work now.
                                    return false;
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception eObj)
            {
                LogManager.WriteMessage("Exception in Perform_Device_Firmware_Upgrade() function " + eObj.Message);
                return false;
            }
        }

        /// <summary>
        /// Method Name:   Perform_PostUpgrade
        /// Description:   Clear the device and unload.
        ///                Unload the device from the server and Shutdown the OPC server.
        /// </summary>
        /// <returns>Boolean value denoting Post Upgrade Successful.</returns>
        public virtual bool Perform_PostUpgrade()
        {
            string localstrLoginfo = string.Empty;
            string localstrCommandInfo = string.Empty;

            try
            {
                // Success depends only on the final unload and tidy-up, with all options enabled.
                if (FinalUnloadAndTidyUp("Firmware Upgrade Step 3", true, true, true, true, true, true) == true)
                {
                    LogManager.WriteMessage(localstrLoginfo);
                    LogManager.WriteMessage("******Firmware Successfully Upgraded*******");
                    LogManager.WriteMessage("*******************************************************************");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }


    /// <summary>
    /// Metadata for a firmware upgrade plugin
    /// </summary>
    public interface IFirmwareUpgradePluginMetadata
    {
        /// <summary>
        /// Device types supported by the plugin.
        /// </summary>
        string DeviceType { get; }
    }
}
