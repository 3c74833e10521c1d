/*
 * Drives a network device through a firmware or boot upgrade and leaves it in a usable state
 * afterwards, keeping the shared state that device-specific derived classes build on.
 * InitializeCommonVariables creates the OPC, HTTP and TFTP helpers and stores the caller's device
 * record, worker and settings. Almost every other member dereferences these, so it has to run
 * first. The UPF unpack methods fill the ini upgrade data, and
 * LoadEuroMBusCheckIDMLoadDevicePutIntoConfigMode then loads and prepares the device and saves a
 * clone file. Derived code sends images through Send_Firmware_Upgrade_To_Device or
 * Send_Boot_Upgrade_To_Device, and FinalUnloadAndTidyUp restores configuration and IP mode,
 * re-checks the version and unloads everything. Progress goes through UpdateLogInfoAndProgressInfo
 * to the UI dispatcher and the BackgroundWorker.
 */
using Evritor.CommonServices;
using Evritor.UpgradeUtility;
using System;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Windows;

namespace Evritor.UpgradePluginContract
{
    /// <summary>
    /// Base class whose members are all protected or public, so derived device plugins read and
    /// replace the shared fields directly. Its virtual hooks return neutral defaults (cloning
    /// supported, no boot upgrade, no password handling, no IP-mode switching), which a derived
    /// class overrides to turn on device-specific stages of the common flow.
    /// </summary>
    public class ICommonUpgradePlugin
    {
        #region Variables

        /// <summary>
        /// Password used for the device, copied from the device record at initialisation.
        /// EnsureDeviceCommsConfigPasswordIsSetup overwrites it, together with the record's
        /// PassCode, after it successfully sets a password.
        /// </summary>
        protected string _passCode = string.Empty;
        /// <summary>
        /// When this is not empty, EnsureDeviceCommsConfigPasswordIsSetup tries it in place of the
        /// existing PassCode, and on success it becomes the device's password from then on.
        /// </summary>
        protected string _newCommsConfigPassword = string.Empty;

        /// <summary>
        /// OPC service recreated by every InitializeCommonVariables call. It loads and unloads the
        /// server and device, switches modes and saves or restores clone files, and its log event
        /// is routed to OnLogUpdateEurombusOPCserver.
        /// </summary>
        protected EurombusOPCService _eurombusOPCService;
        /// <summary>
        /// HTTP helper used for device status reads, mode checks, resets and boot file uploads.
        /// Status reads go to the device IP with a retry count.
        /// </summary>
        protected HttpManager _httpManager;
        /// <summary>
        /// TFTP helper that sends firmware images in Send_Firmware_Upgrade_To_Device, using the
        /// block size settings from the virtual hooks.
        /// </summary>
        protected TftpManager _tftpManager;
        /// <summary>
        /// Used only during the final version re-check, to compare the device's reported version
        /// with the expected one and to push the result to the UI.
        /// </summary>
        protected HandleUpgradeOptions _handleUpgradeOptions;
        protected EvritorDeviceUpgradeCompatibility _firmwareCompatibility;

        /// <summary>
        /// Worker that receives every ReportProgress call from UpdateLogInfoAndProgressInfo, with
        /// the shared UI data object as user state.
        /// </summary>
        protected BackgroundWorker _backgroundWorker;

        /// <summary>
        /// UI progress object that UpdateLogInfoAndProgressInfo changes in place (text and
        /// percentage) before passing it to ReportProgress. The same instance is passed again on
        /// each report.
        /// </summary>
        protected UIFirmwareupgradedata _uiFirmwareUpgradeData;
        protected UIFirmwareupgradedata _uiBootUpgradeData;

        /// <summary>
        /// User settings that give the clone save folder and the flags deciding whether a saved
        /// clone may be reloaded and whether it is kept after a restore.
        /// </summary>
        protected UserConfigSettings _userConfigSettings;

        /// <summary>
        /// Device record shared with the UI. The IP, hostname, type and password are read from it,
        /// and FW, PassCode, EnableHostNameFQDN and OPCServerShouldAlwaysUseIPAddress are written
        /// back to it during the upgrade.
        /// </summary>
        protected FirmwareUpgradeData _firmwareUpgradeDeviceInfo;
        /// <summary>
        /// Read only as a null check and a FirmwareUpgradeRqd test in the firmware-upgrade-mode
        /// branch of the load stage. When it is null and the device is not already in that mode,
        /// the load stage fails.
        /// </summary>
        protected UpgradeOptions _upgradeOptions { get; set; }
        /// <summary>
        /// Filled by the version re-check loop in FinalUnloadAndTidyUp, and read by that method's
        /// error-reporting branch.
        /// </summary>
        protected DeviceStatus _deviceStatus { get; set; }

        /// <summary>
        /// Folder that UnPackAndVerifyFirmwareUPFfile reads the unpacked ini, files and signature
        /// from. It must hold the extracted firmware UPF before that call.
        /// </summary>
        protected string _firmwareUPFExtractPath = string.Empty;
        /// <summary>
        /// Folder that UnPackAndVerifyBootUPFfile reads from, the boot counterpart of the firmware
        /// extract path.
        /// </summary>
        protected string _bootUPFExtractPath = string.Empty;

        protected UnPackAndVerifyUpgrades _unPackandVerifyFirmwareUpgrades;
        protected UnPackAndVerifyUpgrades _unPackandVerifyBootUpgrades;

        protected string _deviceType = string.Empty;
        /// <summary>
        /// Full path of the clone file. PerformSaveCloneFile sets it, and the firmware-upgrade-mode
        /// retry path in PerformLoadCloneFileBasedOnConfigOptions regenerates it. The restore and
        /// the failure report read it, so it stays empty if neither ran in this session.
        /// </summary>
        protected string _cloneFileNameWithPath = string.Empty;

        /// <summary>
        /// Copied from the load stage's PROFINET argument.
        /// IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice reads it to decide whether to
        /// switch a DCP-configured device to static IP after loading.
        /// </summary>
        protected bool _bCheckWhetherDeviceIsConfiguredPROFINETDCPMode_SetToStaticIP = false;

        /// <summary>
        /// Copied from the load stage's link-local argument. When true, the device loader
        /// reconfigures a link-local DHCP device to static after loading. When false, it only
        /// records whether such an address is active.
        /// </summary>
        protected bool _bCheckWhetherDeviceHasDHCPSelfAssignedLinkLocalAddressAndReconfiguredToStatic = false;

        /// <summary>
        /// Original IP-mode details of the device. Nothing in this class assigns these four
        /// strings; the address one is what IPMode_Common_Handling_GetHumanDisplayableIPAddress
        /// returns by default.
        /// </summary>
        protected string _sIPMode_Common_Handling_DeviceOriginalIPMode = string.Empty;
        protected string _sIPMode_Common_Handling_DeviceOriginalIPAddress = string.Empty;
        protected string _sIPMode_Common_Handling_DeviceOriginalSubNetMask = string.Empty;
        protected string _sIPMode_Common_Handling_DeviceOriginalDefaultGateway = string.Empty;
        /// <summary>
        /// Set when the PROFINET DCP check finds that mode, and cleared when it does not. Through
        /// IPMode_Common_Handling_DoesDeviceIPModeRestoringToPROFINET_DCP it drives the IP-mode
        /// restore and the failure advice.
        /// </summary>
        protected bool _bIPMode_Common_Handling_DeviceHadPROFINETDCPEnabled = false;
        /// <summary>
        /// Set only when a link-local DHCP device is being switched to static, and cleared when no
        /// link-local address is seen. It marks that DHCP must be restored after the upgrade.
        /// </summary>
        protected bool _bIPMode_Common_Handling_DeviceHadDHCPSelfAssignedLinkLocalAddress = false;
        /// <summary>
        /// Returned by IPMode_Common_Handling_DoesDeviceIPModeRestoringToOriginal. No code in this
        /// class sets it.
        /// </summary>
        protected bool _bIPMode_Common_Handling_DeviceNeedsIPModeRestoringToOriginalAfterUpgrade = false;

        /// <summary>
        /// True while the device runs on a self-assigned link-local address.
        /// GetMinimumDeviceRebootTimeInSeconds then raises every reboot wait from 20 to 45 seconds.
        /// </summary>
        protected bool _bIPMode_Common_Handling_DeviceHas_DHCP_SelfAssigned_Linklocal_Address_Active = false;

        // Variable indicating if earlier upgrade failed and the device is still in FUP mode while retrying the upgrade by launching iTools again, so that the Clone File should have been saved earlier, if so try to clone restore first.
        protected bool _previousUpgradeFailedAndDeviceInFUPmode = false;

        // Variable indicating that readable was able to restore some items but the others may have failed to restore (eg read only variables)
        protected bool _bUserNeedsToManuallyCheckCloneRestoreReport = false;

        /// <summary>
        /// Device IP taken live from the device record, so it reflects later changes to the record.
        /// It needs _firmwareUpgradeDeviceInfo to be set by InitializeCommonVariables first, and
        /// assigning to it has no effect.
        /// </summary>
        protected string IPAddress
        {
            get
            {
                return this._firmwareUpgradeDeviceInfo.DeviceInfo.IP;
            }
            set
            {
                //No need to specify a set method
            }
        }
        /// <summary>
        /// Hostname taken live from the device record.
        /// DetermineWhetherDeviceCanBeAccessUsingHostName reads it again after flipping
        /// EnableHostNameFQDN, so each read can reflect that flag.
        /// </summary>
        protected string HostName
        {
            get
            {
                return this._firmwareUpgradeDeviceInfo.DeviceInfo.HostName;
            }
            set
            {
                //No need to specify a set method
            }
        }
        /// <summary>
        /// Serial number read through from the device record; assigning to it has no effect.
        /// </summary>
        protected string SerialNumber
        {
            get
            {
                return this._firmwareUpgradeDeviceInfo.DeviceInfo.SerialNumber;
            }
            set
            {
                //No need to specify a set method
            }
        }
        /// <summary>
        /// Type string read through from the device record; assigning to it has no effect.
        /// </summary>
        protected string DeviceType
        {
            get
            {
                return this._firmwareUpgradeDeviceInfo.DeviceInfo.Type;
            }
            set
            {
                //No need to specify a set method
            }
        }
        /// <summary>
        /// Version, type and IDM name parsed from the firmware UPF ini. It stays null until
        /// UnPackAndVerifyFirmwareUPFfile succeeds, yet the IDM check and the final version
        /// re-check dereference it.
        /// </summary>
        protected IniFileAvailableUpgradeData _iniFileAvailableFirmwareUpgradeData { get; set; }
        /// <summary>
        /// Boot upgrade ini data, set by UnPackAndVerifyBootUPFfile and only logged by
        /// RecordInformationAboutRequestedUpgrades in this class.
        /// </summary>
        protected IniFileAvailableUpgradeData _iniFileAvailableBootUpgradeData { get; set; }

        #endregion

        #region Easily virtualized Common variable initialization functions

        /// <summary>
        /// Initalizes all common vairables - Can be virtualized if there is sepcific initialization in a derived class that can not be done here - but should only be done if necessary
        /// Called after Verification of FW file, before LoadEuroMBusCheckIDMLoadDevicePutIntoConfigMode
        /// </summary>
        /// <param name="firmwareUpgradeDeviceInfo"></param>
        /// <param name="backgroundWorker"></param>
        /// <param name="uiFirmwareData"></param>
        /// <param name="userConfigSettings"></param>
        protected virtual void InitializeCommonVariables(FirmwareUpgradeData firmwareUpgradeDeviceInfo, BackgroundWorker backgroundWorker, UIFirmwareupgradedata uiFirmwareData, UserConfigSettings userConfigSettings)
        {
            // Any exception here is written to the console and swallowed, so the method returns
            // normally while every field after the failing statement is left unset. A later null
            // dereference would then be the first visible symptom.
            try
            {
                this._httpManager = new HttpManager();
                this._tftpManager = new TftpManager();
                this._eurombusOPCService = new EurombusOPCService();

                this._unPackandVerifyFirmwareUpgrades = new UnPackAndVerifyUpgrades();
                this._unPackandVerifyBootUpgrades = new UnPackAndVerifyUpgrades();
                this._handleUpgradeOptions = new HandleUpgradeOptions();

                this._firmwareCompatibility = new EvritorDeviceUpgradeCompatibility();

                // Routes log lines raised by the OPC service into both the UI log and the log
                // file. The handler is attached to the newly created instance, so only that
                // service's events are seen.
                this._eurombusOPCService.EurombusOPCOnLogUpdateEvent += OnLogUpdateEurombusOPCserver;

                this._firmwareUpgradeDeviceInfo = firmwareUpgradeDeviceInfo;

                // The password is copied here, so a later change to
                // firmwareUpgradeDeviceInfo.PassCode does not reach _passCode unless the password
                // setup step assigns both.
                this._passCode = firmwareUpgradeDeviceInfo.PassCode;
                this._newCommsConfigPassword = firmwareUpgradeDeviceInfo.NewCommsConfigPassword;

                this._uiFirmwareUpgradeData = uiFirmwareData;

                this._backgroundWorker = backgroundWorker;

                this._userConfigSettings = userConfigSettings;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not Initialize Common Variables:" + ex.Message);
            }
        }

        /// <summary>
        /// Gates clone saving, clone restoring, the address-space reload before a restore and the
        /// clone path in the failure advice. When overridden to false, PerformSaveCloneFile
        /// succeeds without saving and the restore returns false.
        /// </summary>
        protected virtual bool DeviceSupports_Cloning()
        {
            return true;
        }
        /// <summary>
        /// When false, FinalUnloadAndTidyUp finishes by exiting config mode and waiting for the
        /// reboot. When true, it puts the device into config mode and then calls
        /// PutDeviceIntoQuickCode.
        /// </summary>
        protected virtual bool DeviceSupports_LeaveDeviceInUninitialisedStateAtEndOfUpgrade()
        {
            return false;
        }

        /// <summary>
        /// Device name inserted into every progress and log message produced by the common stages.
        /// </summary>
        protected virtual string GetDeviceName()
        {
            return "Unconfigured Device Type";
        }

        /// <summary>
        /// Upgrade name used only in the link-local incompatibility message.
        /// </summary>
        protected virtual string GetUpgradeName()
        {
            return "Unconfigured upgrade type";
        }

        #endregion

        #region Easily virtualized functions for particular stages of the Upgrade Process


        /// <summary>
        /// Checks for Upgrade and Downgrade Compatibility - should be virtualized in plugin 
        /// </summary>
        /// <param name="deviceSts"></param>
        /// <returns></returns>
        protected virtual bool CheckUpgradeDowngradeCompatibility(DeviceStatus deviceSts)
        {
            // Called by the load stage with the HTTP status read after config mode, only when the
            // firmware-upgrade-mode check is requested. Returning false unloads the device and OPC
            // server and fails the stage.
            return true;
        }
        /// <summary>
        /// Boot support flag with a false default; the common code in this class does not read it.
        /// </summary>
        protected virtual bool DeviceSupports_BootUpgrade()
        {
            return false;
        }
        /// <summary>
        /// Register address that DoesDeviceNeedCommsConfigPasswordSetting reads directly from the
        /// device to learn whether a comms password is set.
        /// </summary>
        protected virtual int GetCommsPasswordSetAddress()
        {
            return 128;
        }

        /// <summary>
        /// Decides how many reads DoesDeviceNeedCommsConfigPasswordSetting attempts: 100 when true
        /// (about one per second), 1 when false.
        /// </summary>
        protected virtual bool KeepWaitingUntilInstrumentRespondsWithWhetherCommsPasswordIsSet()
        {
            return false;
        }

        /// <summary>
        /// Default TFTP block size - derived classes may override
        /// </summary>
        protected virtual int GetDefaultTFTPBlockSize()
        {
            // Passed unchanged as the block size argument to DoTFTPUpgrade for every firmware
            // send.
            return 128;
        }
        /// <summary>
        /// Passed to DoTFTPUpgrade as its reduce-on-retry argument.
        /// </summary>
        protected virtual bool GetReduceTFTPBlockSizeOnRetry()
        {
            return true;
        }
        /// <summary>
        /// Called by the load stage after the compatibility check, with the stage's base progress
        /// plus 21. The result is not used there.
        /// </summary>
        public virtual bool PreUpgradeChecks(int iProgressBarPosition)
        {
            return false;
        }
        /// <summary>
        /// Called with 100 at the end of FinalUnloadAndTidyUp on both its early-failure exit and
        /// its normal exit, so derived code always gets a last step.
        /// </summary>
        public virtual bool PostUpgradeChecks(int iProgressBarPosition)
        {
            return false;
        }

        /// <summary>
        /// When true, the load stage calls ExitConfigModeIfInConfigMode with the minimum reboot
        /// time before entering config mode.
        /// </summary>
        protected virtual bool DoesDeviceSupportCommsConfigPassword()
        {
            return false;
        }
        /// <summary>
        /// Password name shown in the advice messages of
        /// PutDeviceInFirmwareUpgradeModeIfNotAlready.
        /// </summary>
        protected virtual string GetNameOfPassword()
        {
            return "Comms Config Password";
        }


        /// <summary>
        /// In some cases, the user may need to perform independant actions, typically monitoring after a power cycle is expected 
        /// </summary>
        /// <returns></returns>
        public virtual bool IsManualPostUpgradeActionByUserRequired()
        {
            return false;
        }
        /// <summary>
        /// Reports the flag that LoadCloneFile sets. It is true after a failed restore or after a
        /// successful restore whose report needs manual checking.
        /// </summary>
        public virtual bool UserNeedsToManuallyCheckCloneRestoreReport()
        {
            return _bUserNeedsToManuallyCheckCloneRestoreReport;
        }


        /// <summary>
        /// Most devices support have to retain the comms configuration otherwise the rest of the clone file will not apply 
        /// however QuickStart Devices e.g. EPack does not work this way, in this whace, UICUploadCommsConfiguration will 
        /// always be 0 after a successful upload)
        /// </summary>
        /// <returns></returns>
        public virtual bool DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration()
        {
            // When true, a new-configuration restore loads the user's clone file directly,
            // skipping the step that rewrites its comms parameters to match the device.
            return false;
        }

        #endregion

        #region Common functions used by all upgradeable devices

        protected virtual void RecordInformationAboutRequestedUpgrades(string sProgressMessagePrefix, int iProgressPercentage)
        {
            string DebugMessage = string.Empty;

            // Paths are compared with string.Empty, so only an empty path skips its log line. A
            // boot or firmware path that was never requested must therefore be empty rather than
            // null to stay out of the log.
            if (_firmwareUpgradeDeviceInfo.firmwareupfFilePath != string.Empty)
            {
                LogManager.WriteMessage("Requested Firmware Upgrade File: " + _firmwareUpgradeDeviceInfo.firmwareupfFilePath);
            }
            if (_iniFileAvailableFirmwareUpgradeData != null)
            {
                LogManager.WriteMessage("Requested Firmware Upgrade Information: " + _iniFileAvailableFirmwareUpgradeData.DeviceType + " " + _iniFileAvailableFirmwareUpgradeData.AvailableVersion);
            }

            if (_firmwareUpgradeDeviceInfo.bootupfFilePath != string.Empty)
            {
                LogManager.WriteMessage("Requested Boot Upgrade File: " + _firmwareUpgradeDeviceInfo.bootupfFilePath);
            }
            if (_iniFileAvailableBootUpgradeData != null)
            {
                LogManager.WriteMessage("Requested Boot Upgrade Information: " + _iniFileAvailableBootUpgradeData.DeviceType + " " + _iniFileAvailableBootUpgradeData.AvailableVersion);
            }
        }
        protected virtual void RecordInformationAboutDeviceCurrentState(string sProgressMessagePrefix, int iProgressPercentage)
        {
            string DebugMessage = string.Empty;
        }
        /// <summary>
        /// Prepares the device for an upgrade, in order: socket check, OPC server load, IDM check,
        /// firmware-upgrade-mode check, device load and IP-mode handling, QuickCode exit, config
        /// mode, HTTP enable, compatibility check and clone save. It returns true early, without
        /// entering config mode or saving a clone, when the device is already in firmware upgrade
        /// mode. Most failures unload the device and server before returning false.
        /// </summary>
        protected virtual bool LoadEuroMBusCheckIDMLoadDevicePutIntoConfigMode(string sProgressMessagePrefix, int iProgressPercentage, bool bCheckSufficientTCPSocketsAvailable, bool bCheckIDMInstallation, bool bCheckFUPMode, bool bEnableHTTPServer, bool bCheckPROFINETDCPMode, bool bCheckDHCPSelfAssignedLinkLocalAddressAndReconfiguredToStatic, bool bSaveCloneFile)
        {
            // These flags must be stored before
            // IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice runs further down, because
            // that method reads them rather than taking them as arguments.
            this._bCheckWhetherDeviceIsConfiguredPROFINETDCPMode_SetToStaticIP = bCheckPROFINETDCPMode;

            this._bCheckWhetherDeviceHasDHCPSelfAssignedLinkLocalAddressAndReconfiguredToStatic = bCheckDHCPSelfAssignedLinkLocalAddressAndReconfiguredToStatic;

            // Check sufficient network ports
            if (bCheckSufficientTCPSocketsAvailable)
            {
                // Gives the device one second grace and a second attempt. The stage fails only if
                // both tries cannot open two simultaneous connections, and the OPC server has not
                // been loaded at that point.
                if (!DoesDeviceHaveSufficientTCPSocketsAvailable(sProgressMessagePrefix, iProgressPercentage))
                {
                    System.Threading.Thread.Sleep(1000);
                    if (!DoesDeviceHaveSufficientTCPSocketsAvailable(sProgressMessagePrefix, iProgressPercentage))
                    {
                        return false;
                    }
                }
            }


            string DebugMessage = string.Empty;

            DebugMessage = sProgressMessagePrefix + ": Loading Eurombus OPC server";
            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
            LogManager.WriteMessage(DebugMessage);
            // The server must be loaded before any device load, mode change or clone operation
            // through the OPC service.
            _eurombusOPCService.LoadEurombusOPCServer();

            if (bCheckIDMInstallation)
            {
                DebugMessage = sProgressMessagePrefix + ": Checking IDM Installation";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 1));
                LogManager.WriteMessage(DebugMessage);

                // Uses the firmware ini data, so UnPackAndVerifyFirmwareUPFfile must have
                // succeeded before this stage runs with the IDM check enabled.
                if (!_eurombusOPCService.CheckAndPerformIDMinstalltion(_iniFileAvailableFirmwareUpgradeData.DeviceType, _iniFileAvailableFirmwareUpgradeData.DeviceVersion, _iniFileAvailableFirmwareUpgradeData.IDMname))
                {
                        
                    DebugMessage = sProgressMessagePrefix + ": Installation of new IDM unsuccessful";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                    LogManager.WriteMessage(DebugMessage);
                    DebugMessage = "Please check OPC Server and try again";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                    LogManager.WriteMessage(DebugMessage);
                    _eurombusOPCService.UnLoadOPCServer();
                    return false;
                }
            }

            if (bCheckFUPMode)
            {
                DebugMessage = sProgressMessagePrefix + ": Checking " + GetDeviceName() + " not already in firmware upgrade mode";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 2));
                LogManager.WriteMessage(DebugMessage);

                // Reads the HTTP status with up to 3 attempts before the device is loaded into
                // OPC, so a device already in firmware upgrade mode is spotted without trying to
                // load it.
                DeviceStatus deviceSts = _httpManager.GetDeviceStatusWithAutoRetries(_firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3);
                if (_httpManager.IsHTTPDeviceStatusValid(deviceSts))   
                {
                    if (_httpManager.IsDeviceInFUPMode(deviceSts, IPAddress, 3))
                    {
                        // _previousUpgradeFailedAndDeviceInFUPmode = needs to be set true so that just before the device restart, the new clone needs to be restored 
                        //    from the saved clone file, otherwise the clone restore will fail as since the device was already in FUP mode, the clone was
                        //    read from the device, its possible that it was in the middle of a cloning operation that failed.  It is hoped that if the 
                        //    iTools/OPC server is relaunched to retry upgrade that a previously saved clone file would be available.

                        DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " already in Firmware Upgrade Mode - skipping loading device";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 3));
                        LogManager.WriteMessage(DebugMessage);
                        
                        // The retry flag is raised only when a firmware upgrade is requested and
                        // cloning is supported. It makes the later restore regenerate the clone
                        // path and reload a file saved by an earlier run, because this run returns
                        // before PerformSaveCloneFile.
                        if (this._upgradeOptions != null && this._upgradeOptions.FirmwareUpgradeRqd && DeviceSupports_Cloning())
                        {
                            _previousUpgradeFailedAndDeviceInFUPmode = true;

                            DebugMessage = sProgressMessagePrefix + ": Will attempt to reload previously saved clone file at the end of the upgrade";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 3));
                            LogManager.WriteMessage(DebugMessage);
                        }

                        // Marking the link-local address as active here means the later reboot
                        // waits use 45 seconds rather than 20.
                        if (_firmwareUpgradeDeviceInfo.DeviceInfo.IsIPAddressSelfAssignedLinkLocal())
                        {
                            DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " appears to have a Self-Assigned Link-Local network address";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 3));
                            LogManager.WriteMessage(DebugMessage);

                            _bIPMode_Common_Handling_DeviceHas_DHCP_SelfAssigned_Linklocal_Address_Active = true;
                        }

                        // skip checking whether Firmware Upgrade Mode was enabled - also implicitly means don't check isDeviceInFUPMode after restarting
                        return true; // success - continue with LoadDevice
                    }   
                }
                else if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(deviceSts))
                {   // HTTP Manager did not return any valid data.   We need to fail and advise the user
                    DebugMessage = sProgressMessagePrefix + ": The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                    LogManager.WriteMessage(DebugMessage);

                    _eurombusOPCService.AutomaticallyUnloadDevice(true);
                    _eurombusOPCService.UnLoadOPCServer();
                    return false; // fail
                }

                // Reached when the status was valid but not in firmware upgrade mode, or when no
                // status came back at all. In either case a missing options object ends the stage.
                if (_upgradeOptions ==null)
                {
                    DebugMessage = sProgressMessagePrefix + ": Unable to continue - upgrade options not available";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                    LogManager.WriteMessage(DebugMessage);

                    _eurombusOPCService.AutomaticallyUnloadDevice(true);
                    _eurombusOPCService.UnLoadOPCServer();
                    return false; // fail
                }
            }

            // Check there's connectivity to the device, and load it into the OPC Server if not already loaded
            if (!IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice(sProgressMessagePrefix, iProgressPercentage + 5))
            {
                // From here the progress offsets are relative to the caller's base. For example,
                // with a base of 10, loading starts at 15, the QuickCode exit uses 26, config mode
                // 29, the status checks 32 and the clone save 33.
                DebugMessage = sProgressMessagePrefix + ": Unable to load " + GetDeviceName() + " into OPC Server";
                LogManager.WriteMessage(DebugMessage);
                DebugMessage = "Please ensure iTools and OPC Server are shutdown and try again";
                LogManager.WriteMessage(DebugMessage);

                _eurombusOPCService.AutomaticallyUnloadDevice(true);
                _eurombusOPCService.UnLoadOPCServer();
                return false; // fail
            }

            // The result is not checked. Its purpose is to leave QuickStart mode, which would
            // otherwise block config mode and the upgrade.
            EnsureExitQuickCode(sProgressMessagePrefix, iProgressPercentage + 16);

            //Check if the device is in config mode
            if (_eurombusOPCService.ExitConfigMode(_firmwareUpgradeDeviceInfo))
            {
                // ExitConfigMode returns true here when the device was in configuration mode. It
                // then reboots, so communication is paused for the minimum reboot time and the
                // code waits up to 45 seconds for OPC traffic to resume.
                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " was in configuration mode - exiting configuration mode";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 19));
                LogManager.WriteMessage(DebugMessage);

                _eurombusOPCService.DisableCommunicationCommand(GetMinimumDeviceRebootTimeInSeconds());
                _eurombusOPCService.WaitUntilDeviceRestartsTalkingOPC(45);
            }

            if (DoesDeviceSupportCommsConfigPassword())
            {
                DebugMessage = sProgressMessagePrefix + ": Checking provided password";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 19));
                LogManager.WriteMessage(DebugMessage);
                _eurombusOPCService.ExitConfigModeIfInConfigMode(_firmwareUpgradeDeviceInfo, GetMinimumDeviceRebootTimeInSeconds());
            }

            // Passing true makes a failure print the password, competing-connection and
            // power-cycle advice before the stage unloads and fails.
            if (!PutDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo, sProgressMessagePrefix, iProgressPercentage + 19, true /* diagnose password problems*/))
                {
                    // Fail
                    _eurombusOPCService.AutomaticallyUnloadDevice(true);
                    _eurombusOPCService.UnLoadOPCServer();
                    return false;
                }

            if (bEnableHTTPServer)
            {
                // Turns the device's HTTP server on so that the following status read, and later
                // HTTP resets and uploads, can reach it. FinalUnloadAndTidyUp turns it off again.
                _eurombusOPCService.EnableHTTPServer(_firmwareUpgradeDeviceInfo, true);
            }

            if (bCheckFUPMode)
            {
                // The status is read again after config mode so that the compatibility hook sees
                // the current state. An invalid or missing status fails the stage with power-cycle
                // advice.
                DeviceStatus deviceSts = _httpManager.GetDeviceStatusWithAutoRetries(IPAddress, 3);
                
                if (!_httpManager.IsHTTPDeviceStatusValid(deviceSts))  
                {
                    if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(deviceSts))
                    {
                        DebugMessage = sProgressMessagePrefix + ": The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 22));
                        LogManager.WriteMessage(DebugMessage);
                    }
                    else
                    {
                        DebugMessage = sProgressMessagePrefix + ": The device is not returning any status information.  Please power-cycle the device and try again";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, (iProgressPercentage + 22));
                        LogManager.WriteMessage(DebugMessage);
                    }

                    _eurombusOPCService.AutomaticallyUnloadDevice(true);
                    _eurombusOPCService.UnLoadOPCServer();
                    return false; // fail 
                }
                else
                {
                    if (!CheckUpgradeDowngradeCompatibility(deviceSts))
                    {
                        _eurombusOPCService.AutomaticallyUnloadDevice(true);
                        _eurombusOPCService.UnLoadOPCServer();
                        return false; // fail
                    }
                }
            }
 
            PreUpgradeChecks(iProgressPercentage + 21);


            if (bSaveCloneFile)
            {
                // The clone is saved last, after config mode is entered and the checks have
                // passed. A failed save ends the stage with false.
                if (!PerformSaveCloneFile(sProgressMessagePrefix, iProgressPercentage + 23))
                    return false; // fail
            }

            return true; // success
        }

        /// <summary>
        /// Finishes the upgrade. The flags select which stages run: an HTTP status check that can
        /// exit early, an address-space reload, a clone restore with one retry, an IP-mode restore,
        /// a version re-check, a final device state and unloading. The result is whichever of the
        /// clone restore or version re-check ran last, and true if neither ran.
        /// </summary>
        protected virtual bool FinalUnloadAndTidyUp(string sProgressMessagePrefix, bool bCheckHTTPStatus, bool bRestorePROFINETDCPMode, bool bRestoreDHCPMode,bool bRestoreCloneFile, bool bReCheckUpgradeOptions, bool bSetDeviceFinalStatus)
        {
            bool bSufficientlySuccessful = true;

            string DebugMessage = string.Empty;

            if (bCheckHTTPStatus)
            {
                // The check reads status with a single attempt. An unreadable status counts as
                // success because HTTP is expected to be off, while a bad status or a boot or
                // firmware upgrade mode fails.
                if (!CheckDeviceStatus_ConfirmHTTPDisabled(sProgressMessagePrefix, 98))
                {
                    DebugMessage = sProgressMessagePrefix + ": Check that the Boot Upgrade and Firmware Upgrade UPF files are compatible and try again";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 98);
                    LogManager.WriteMessage(DebugMessage);

                    DebugMessage = sProgressMessagePrefix + ": Unloading the " + GetDeviceName();
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 98);
                    LogManager.WriteMessage(DebugMessage);


                    _eurombusOPCService.AutomaticallyUnloadDevice(false);
                    _eurombusOPCService.UnLoadOPCServer();

                    DebugMessage = sProgressMessagePrefix + ": Cleaning up complete";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                    LogManager.WriteMessage(DebugMessage);

                    PostUpgradeChecks(100); // Required in order for derived classes to reconfinigure back to PROFINET DCP or otherwise relinquish yellow mode on unplugging

                    bSufficientlySuccessful = false;
                    return bSufficientlySuccessful;
                }
            }

            // The address space is reloaded when the IP mode may have changed or a clone is about
            // to be restored. Both need the OPC server to see the device's current layout.
            if (bRestorePROFINETDCPMode || (bRestoreCloneFile && DeviceSupports_Cloning()))
            {
                // Reload the instrument in case the IP mode has changed
                DebugMessage = sProgressMessagePrefix + ": Reloading the OPC Server's address space for " + GetDeviceName();
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 80);
                LogManager.WriteMessage(DebugMessage);
                _eurombusOPCService.ReLoadAddressSpace();

                DebugMessage = sProgressMessagePrefix + ": Reloading of the OPC Server's address space for " + GetDeviceName() + " completed";
                LogManager.WriteMessage(DebugMessage);

                //We do need to wait, serveral attempts sometimes required several attempts to even open the port
                Thread.Sleep(1000);
                // The one-second pause lets the port open. The two waits (30 seconds for OPC
                // traffic, 20 for synchronisation) come before any clone or mode writes.
                _eurombusOPCService.WaitUntilDeviceRestartsTalkingOPC(30);
                _eurombusOPCService.WaitUntilDeviceSynchronised(20);
            }

            if (bRestoreCloneFile && DeviceSupports_Cloning()) // Restore as close as possible without Restarting all over again.
            {
                // The device is taken out of QuickStart and put into config mode before the
                // restore, because clone loading writes configuration. Progress runs at 83, then
                // at 87 for the single retry after one second.
                EnsureExitQuickCode(sProgressMessagePrefix, 82);
                _eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo);
                Thread.Sleep(1000);

                // Here we just want to retry the load of the clone restore avoiding possible catch up syncs, do not want to try any of the other measures we attempted here in fully fledged upgrade.

                if (!PerformLoadCloneFileBasedOnConfigOptions(_firmwareUpgradeDeviceInfo, _backgroundWorker, _uiFirmwareUpgradeData, sProgressMessagePrefix + ": " + GetDeviceName() + " Clone Restore", 83))
                {
                    Thread.Sleep(1000);
                    // The retry's result becomes the stage result. A first-attempt failure
                    // followed by a successful retry counts as success.
                    bSufficientlySuccessful = PerformLoadCloneFileBasedOnConfigOptions(_firmwareUpgradeDeviceInfo, _backgroundWorker, _uiFirmwareUpgradeData, sProgressMessagePrefix + ": " + GetDeviceName() + " Clone Restore (retrying)", 87);
                }
                else
                {
                    bSufficientlySuccessful = true;
                }
            }

            if (bRestorePROFINETDCPMode || bRestoreDHCPMode)
            {
                // Runs after the clone restore, so the IP-mode change and its reboot happen on the
                // restored configuration. The restore method's result is ignored.
                RestoreDeviceIPModeSetToOriginal(sProgressMessagePrefix, 90);
            }

            
            if (bReCheckUpgradeOptions)
            {
                if (this._unPackandVerifyFirmwareUpgrades != null)
                {

                    int iRetryCounter = 0;
                    bSufficientlySuccessful = false;
                    // Up to three attempts, with a 10-second pause before the second and third.
                    // Only an unreadable status leads to another attempt; any readable status ends
                    // the loop. For example, unreadable, unreadable, then readable waits 20
                    // seconds in total.
                    while ((iRetryCounter<3)&& (bSufficientlySuccessful==false))
                    {
                        if (iRetryCounter > 0) // If retrying Upgrade Check, wait a while
                        {
                            Thread.Sleep(10000);
                        }


                        // HTTP is re-enabled on each attempt because the status read depends on it
                        // and the device may have restarted with it off.
                        _eurombusOPCService.EnableHTTPServer(_firmwareUpgradeDeviceInfo, true);

                        _deviceStatus = _httpManager.GetDeviceStatusWithAutoRetries(IPAddress, 3);                    
                        if (_httpManager.IsHTTPDeviceStatusValid(_deviceStatus))
                        {
                            string version = string.Empty;
                            // The raw version from the status is converted to major.minor form. An
                            // empty result is treated as a configuration error and ends the loop
                            // with failure.
                            version = _unPackandVerifyFirmwareUpgrades.GetFormattedMajorMinorVersion(_deviceStatus.version.device);

                            if (!string.IsNullOrEmpty(version) && this._handleUpgradeOptions != null && this._firmwareUpgradeDeviceInfo != null)
                            {
                                // The record's FW is written through the application dispatcher,
                                // on the UI thread, before it is used in the comparison below.
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    this._firmwareUpgradeDeviceInfo.DeviceInfo.FW = version;
                                }));
                            
                                string devicestatusdetail = string.Empty;
                                // Compares the device's FW with the ini's expected DeviceVersion.
                                // devicestatusdetail is filled by reference so the failure lines
                                // can show the reason.
                                if (!_handleUpgradeOptions.CheckIfTheUpgradeIsSuccessful(this._firmwareUpgradeDeviceInfo.DeviceInfo.FW, _iniFileAvailableFirmwareUpgradeData.DeviceVersion, ref devicestatusdetail))
                                {
                                    DebugMessage = sProgressMessagePrefix + ": **** Upgrade was unsuccessful ****";
                                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                                    LogManager.WriteMessage(DebugMessage);

                                    DebugMessage = sProgressMessagePrefix + ": **** " + devicestatusdetail + " ****";
                                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                                    LogManager.WriteMessage(DebugMessage);

                                    bSufficientlySuccessful = false;
                                    break;
                                }
                                else
                                {
                                    bSufficientlySuccessful = true;
                                    break;
                                }
                            }
                            else
                            {
                                LogManager.WriteMessage(sProgressMessagePrefix + ": **** Upgrade is not successful.  Configuration error ****");
                                bSufficientlySuccessful = false;
                                break;
                            }
                        }
                        else
                        {
                            LogManager.WriteMessage(sProgressMessagePrefix + ": **** Upgrade is not successful.  Unable to determine device status ****");
                        }

                        iRetryCounter++;
                    }
                    // store this info into the inifileupgradedata for the train
                    if (this._handleUpgradeOptions != null)
                    {
                        // The UI is updated with the expected version after the loop, whether the
                        // re-check passed or failed.
                        this._handleUpgradeOptions.UpdateUIwithUpgradeOptionsData(_iniFileAvailableFirmwareUpgradeData.DeviceVersion, this._firmwareUpgradeDeviceInfo);
                    }
                }
                else
                {
                    // This branch runs only when the firmware unpack helper is null. It reports
                    // from whatever _deviceStatus already holds, without a new read, and fails.
                    if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(_deviceStatus))
                    {
                        DebugMessage = sProgressMessagePrefix + ": The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                        LogManager.WriteMessage(DebugMessage);
                    }
                    else
                    {
                        DebugMessage = sProgressMessagePrefix + ": The device is not returning any status information.  Please power-cycle the device and try again";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                        LogManager.WriteMessage(DebugMessage);
                    }

                    bSufficientlySuccessful = false;

                }
            }

            // The HTTP server is turned off and the final state applied only while the device is
            // still loaded. The OPC server is unloaded in every case that reaches this point.
            if (_eurombusOPCService.IsDeviceLoadedIntoOPC())
            {
                DebugMessage = sProgressMessagePrefix + ": Disabling HTTP service";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 96);
                LogManager.WriteMessage(DebugMessage);
                _eurombusOPCService.EnableHTTPServer(_firmwareUpgradeDeviceInfo, false);

                if (bSetDeviceFinalStatus)
                {
                    if (!DeviceSupports_LeaveDeviceInUninitialisedStateAtEndOfUpgrade())
                    {
                        // The normal ending: leave config mode and wait out the reboot, using the
                        // link-local-aware minimum reboot time.
                        ExitConfigModeAndWait(_firmwareUpgradeDeviceInfo, sProgressMessagePrefix + ": Rebooting", 97);
                    }
                    else
                    {
                        // Devices that stay uninitialised are put back into config mode and then
                        // into QuickCode, without a reboot.
                        _eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo);
                        PutDeviceIntoQuickCode(sProgressMessagePrefix + ": Entering QuickCode mode", 98);
                    }
                }

                DebugMessage = sProgressMessagePrefix + ": Unloading the " + GetDeviceName();
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 98);
                LogManager.WriteMessage(DebugMessage);
                _eurombusOPCService.AutomaticallyUnloadDevice(false);
            }
            _eurombusOPCService.UnLoadOPCServer();

            DebugMessage = sProgressMessagePrefix + ": Cleaning up complete";
            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
            LogManager.WriteMessage(DebugMessage);

            PostUpgradeChecks(100); // Required in order for derived classes to reconfinigure back to PROFINET DCP after *OR* to instruct user to manually save clone files, depending on device

            return bSufficientlySuccessful;
        }

        // Reports failure message...Called by derived classes
        protected virtual void OnUpgradeFailureReporWhereToFindCloneFile()
        {
            string DebugMessage = string.Empty;
            // Report to user where the clone file has been saved
            if (DeviceSupports_Cloning() && _firmwareUpgradeDeviceInfo.ConfigOptions == ConfigOptions.CC_ORIGINALCONFIGURATION && _userConfigSettings.IsTheSavedCloneFileCanBeLoaded && System.IO.File.Exists(_cloneFileNameWithPath))
            {
                DebugMessage = "Clone file for original " + GetDeviceName() + " can be found at the following path:";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                LogManager.WriteMessage(DebugMessage);

                DebugMessage = _cloneFileNameWithPath;
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                LogManager.WriteMessage(DebugMessage);
            }

            // Both warnings depend on flags set during the IP-mode checks. A device that was
            // switched from PROFINET DCP or link-local DHCP keeps its static address unless the
            // user restores it.
            if (IPMode_Common_Handling_DoesDeviceIPModeRestoringToPROFINET_DCP())
            {
                DebugMessage = GetDeviceName() + " originally had PROFINET DCP IP Mode enabled - this will need to be manually reenabled";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                LogManager.WriteMessage(DebugMessage);
            }
            if (IPMode_Common_Handling_DoesDeviceIPModeRestoringToDHCP())
            {
                DebugMessage = GetDeviceName() + " originally had PROFINET DHCP IP Mode enabled - this will need to be manually reenabled";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, 100);
                LogManager.WriteMessage(DebugMessage);
            }
        }

        /// <summary>
        /// Backup the instrument config
        /// 
        /// </summary>
        /// <param name="sProgressMessagePrefix"></param>
        /// <param name="iProgressPercentage"></param>
        protected virtual bool PerformSaveCloneFile(string sProgressMessagePrefix, int iProgressPercentage)
        {
            if (DeviceSupports_Cloning())
            {
                string DebugMessage = sProgressMessagePrefix + ": Saving " + GetDeviceName() + " configuration to clone file";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                this._cloneFileNameWithPath = GenerateCloneFileName(_firmwareUpgradeDeviceInfo);
                if (!_eurombusOPCService.DoCloneSave(_firmwareUpgradeDeviceInfo, this._cloneFileNameWithPath))
                {
                    DebugMessage = sProgressMessagePrefix + ": Saving " + GetDeviceName() + " configuration to clone file unsuccessful";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                    DebugMessage = "Please check Comms Configuration Password and verify there have not been too many login attemps";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                    DebugMessage = "Ensure all instances of iTools and any other SCADA and monitoring systems are disconnected, including all those running on remote computers";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                    DebugMessage = "Try power-cycling the device, then changing the device into operator mode";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Restores configuration after the upgrade according to ConfigOptions. The original option
        /// reloads the saved clone, the new option loads the user's file, and any other value only
        /// pauses 4 seconds. It returns false when cloning is not supported.
        /// </summary>
        protected virtual bool PerformLoadCloneFileBasedOnConfigOptions(FirmwareUpgradeData item, BackgroundWorker worker, UIFirmwareupgradedata uiFirmwareData, string sProgressMessagePrefix, int iProgressPercentage)
        {
            if (DeviceSupports_Cloning())
            {
                string DebugMessage = string.Empty;

                if (item.ConfigOptions == ConfigOptions.CC_ORIGINALCONFIGURATION)
                {
                    if (_previousUpgradeFailedAndDeviceInFUPmode) // Chances are the device has lost its configuration due to failed previous upgrade, so try harder to restore the lost config by forcing restore before sync
                    {
                        // If saved clones may not be loaded, the forced restore of a lost
                        // configuration is skipped and reported as success.
                        if (!_userConfigSettings.IsTheSavedCloneFileCanBeLoaded)
                        {
                            return true;
                        }
                        // Device is not already loaded, check connection and then load the device
                        if (!IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice(sProgressMessagePrefix, iProgressPercentage, true))
                        {
                            return false;
                        }
                        else // Good, IP Address at this point should be valid for the instrument
                        {
                            // The path is rebuilt from the device's address because the load stage
                            // returned before saving in this run, leaving _cloneFileNameWithPath
                            // empty. The loader above reloads the address space first so the
                            // lookup sees the device.
                            this._cloneFileNameWithPath = GenerateCloneFileName(item);

                            // A missing file ends the restore with false after logging the
                            // expected path, so the user can see which file was looked for.
                            if (!File.Exists(_cloneFileNameWithPath))
                            {
                                DebugMessage = sProgressMessagePrefix + ": Unable to restore saved Clone File - clone file not available";
                                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                                LogManager.WriteMessage(DebugMessage);

                                DebugMessage = sProgressMessagePrefix + ": Expected path of the clone file: " + this._cloneFileNameWithPath;
                                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                                LogManager.WriteMessage(DebugMessage);

                                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + "'s configuration will not be restored";
                                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                                LogManager.WriteMessage(DebugMessage);
                                return false;
                            }
                        }
                    }

                    DebugMessage = sProgressMessagePrefix + ": Restoring saved Clone File";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);

                    DebugMessage = sProgressMessagePrefix + ": Path of the clone file: " + this._cloneFileNameWithPath;
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                    LogManager.WriteMessage(DebugMessage);

                    // In the normal case this path is the one set by PerformSaveCloneFile in the
                    // same run.
                    if (LoadCloneFile(this._cloneFileNameWithPath, item))
                    {
                        DebugMessage = sProgressMessagePrefix + ": Loading of the clone file completed";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                        LogManager.WriteMessage(DebugMessage);

                        // The file is deleted when either retain flag is false, and
                        // RetainSavedCloneFile is then set to true. For example,
                        // RetainCloneFileAfterUpgrade true with RetainSavedCloneFile false deletes
                        // the file and leaves both flags true.
                        if ((!_userConfigSettings.RetainCloneFileAfterUpgrade) || (_userConfigSettings.RetainSavedCloneFile == false))
                        {
                            this._eurombusOPCService.DeleteCloneFile(this._cloneFileNameWithPath);
                            _userConfigSettings.RetainSavedCloneFile = true;
                        }
                        return true;
                    }
                    else
                    {
                        DebugMessage = sProgressMessagePrefix + ": Loading of the clone file is unsuccessful";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                        LogManager.WriteMessage(DebugMessage);

                        DebugMessage = sProgressMessagePrefix + ": Path of the clone file: " + this._cloneFileNameWithPath;
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                        LogManager.WriteMessage(DebugMessage);
                        return false;
                    }
                }

                if (item.ConfigOptions == ConfigOptions.CC_NEWCONFIGURATION)
                {
                    DebugMessage = sProgressMessagePrefix + ": Loading the new clone file";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);

                    // Two copies of the path are kept: the user's original for messages, and the
                    // file actually loaded, which may become a rewritten copy below.
                    string originalCloneFileNameWithPath = item.CloneFile;
                    string cloneFileToLoad = item.CloneFile;

                    
                    DebugMessage = sProgressMessagePrefix + ": Path of the clone file: " + item.CloneFile;
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                    LogManager.WriteMessage(DebugMessage);

                    // The user's file is rewritten only when the user asked to keep the device's
                    // comms parameters and the device does not keep them by itself.
                    if (item.RetainDeviceCommsParameter && !DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration())
                    {
                        // The copy is loaded in place of the user's file; item.CloneFile keeps the
                        // user's path, so a retry starts again from the user's file.
                        cloneFileToLoad = GenerateCloneFileName(item, "-new");
                        // Writes a copy of the user's file, with the comms parameters changed to
                        // match the device, to a "-new" path in the clone folder.
                        _eurombusOPCService.ChangeExternalCloneFileCommsParameterToSyncWithDevice(item, originalCloneFileNameWithPath, cloneFileToLoad);
                    }

                    if (LoadCloneFile(cloneFileToLoad, item))
                    {
                        DebugMessage = sProgressMessagePrefix + ": Loading of the new clone file completed";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                        LogManager.WriteMessage("Loading (NewConfig) of the clone file is done.");
                        return true; // Meaning success
                    }
                    else
                    {
                        DebugMessage = sProgressMessagePrefix + ": Loading of the new clone file is unsuccessful";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage+2);
                        LogManager.WriteMessage(DebugMessage);

                        DebugMessage = sProgressMessagePrefix + ": Path of the clone file: " + originalCloneFileNameWithPath;
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                        LogManager.WriteMessage(DebugMessage);
                        return false;
                    }
                }

                // Reached for any ConfigOptions value other than original or new configuration.
                // Nothing is loaded; the method pauses 4 seconds and reports success.
                DebugMessage = sProgressMessagePrefix + ": Reloading the address space completed";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);
                Thread.Sleep(4000);
                
                return true;
            }

            return false;
        }

        //Unpacking/verifying a UPF file  - used by virtualized function
        protected bool UnPackAndVerifyFirmwareUPFfile()
        {
            try
            {
                // The ini data is extracted from _firmwareUPFExtractPath and stored in the field
                // before it is checked. Three checks run in order (ini present, unpacked files,
                // signature), and the first failure returns false. Any exception is logged and
                // returns false.
                this._iniFileAvailableFirmwareUpgradeData = this._unPackandVerifyFirmwareUpgrades.ExtractIniFileUpgradeData(this._firmwareUPFExtractPath);
                if (this._iniFileAvailableFirmwareUpgradeData == null)
                {
                    LogManager.ActionLog("Verifying unpacked upf files failed.  Please verify Firmware UPF file");
                    return false;
                }

                if (!this._unPackandVerifyFirmwareUpgrades.VerifyUnPackedFiles(this._firmwareUPFExtractPath, this._iniFileAvailableFirmwareUpgradeData))
                {
                    LogManager.ActionLog("Verifying unpacked upf files failed.  Please verify Firmware UPF file");
                    return false;
                }

                if (!this._unPackandVerifyFirmwareUpgrades.VerifySignature(this._firmwareUPFExtractPath, this._iniFileAvailableFirmwareUpgradeData))
                {
                    LogManager.ActionLog("Verifying Sigature of upf files failed.  Please verify Firmware UPF file");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Exception in while unpacking Firmware UPF file " + ex.Message);
                return false;
            }
        }

        protected bool UnPackAndVerifyBootUPFfile()
        {
            try
            {
                // Same three checks as the firmware method against the boot extract path, except
                // that missing ini data returns false without writing an action log line.
                this._iniFileAvailableBootUpgradeData = this._unPackandVerifyBootUpgrades.ExtractIniFileUpgradeData(this._bootUPFExtractPath);
                if (this._iniFileAvailableBootUpgradeData == null)
                {
                    return false;
                }

                if (!this._unPackandVerifyBootUpgrades.VerifyUnPackedFiles(this._bootUPFExtractPath, this._iniFileAvailableBootUpgradeData))
                {
                    LogManager.ActionLog("Verifying unpacked upf files failed.  Please verify Boot UPF file");
                    return false;
                }

                if (!this._unPackandVerifyBootUpgrades.VerifySignature(this._bootUPFExtractPath, this._iniFileAvailableBootUpgradeData))
                {
                    LogManager.ActionLog("Verifying Sigature of upf files failed.  Please verify Boot UPF file");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Exception in while unpacking Boot UPF file " + ex.Message);
                return false;
            }
        }

        // Handles log updates raised by the OPC server
        protected void OnLogUpdateEurombusOPCserver(string Description)
        {
            // Dispatcher.Invoke blocks the raising thread until the UI thread has added the line
            // to the device log and the log file. It needs Application.Current to be available.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this._firmwareUpgradeDeviceInfo.AppendLogItems(Description);
                LogManager.WriteMessage(Description);
            }));
        }

        /// <summary>
        /// Returns true at once when the device is already loaded, optionally reloading its address
        /// space. Otherwise it probes hostname or IP reachability, records the link-local state,
        /// and loads by network name with one fallback to the IP address. After a successful load
        /// it runs the IP-mode switches requested by the load stage's flags. Any exception returns
        /// false.
        /// </summary>
        protected bool IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice(string sProgressMessagePrefix, int iProgressPercentage, bool bRequestAddressSpaceReloadIfAlreadyLoaded = false)
        {
            try
            {
                string DebugMessage = string.Empty;

                //Check if the device is already loaded
                if (_eurombusOPCService.IsDeviceLoadedIntoOPC())
                {
                    if (bRequestAddressSpaceReloadIfAlreadyLoaded)
                    {
                       _eurombusOPCService.ReLoadAddressSpace();
                    }
                        
                    return true;
                }

                // But if not loaded we need to load it so that we can access it to identify and potentially even change its IP setup via OPC Server, which will require a reload
                DebugMessage = sProgressMessagePrefix + ": Preparing to load " + GetDeviceName() + " into OPC Server";
                // The post-increments step the progress by one per message. With a base of 5, the
                // preparation message shows 5, the hostname probe gets 6, and the link-local check
                // and loading message follow at 7 and 8.
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                LogManager.WriteMessage(DebugMessage);

                // Besides testing reachability, the probe records in
                // OPCServerShouldAlwaysUseIPAddress whether the device must be addressed by IP. A
                // device reachable neither way unloads everything and fails.
                if (!DetermineWhetherDeviceCanBeAccessUsingHostName(sProgressMessagePrefix, iProgressPercentage++))
                {
                    _eurombusOPCService.AutomaticallyUnloadDevice(true);
                    _eurombusOPCService.UnLoadOPCServer();
                    return false; // fail
                }


                // Check whether the instrument has a Self-Assigned Link Local Address
                if (!this._bCheckWhetherDeviceHasDHCPSelfAssignedLinkLocalAddressAndReconfiguredToStatic)
                {
                    // Called with false only to record whether a link-local address is active,
                    // which lengthens reboot waits. When reconfiguration is requested, the check
                    // runs after loading instead.
                    CheckingIsDeviceIPModeSetToDHCPLinkLocal(sProgressMessagePrefix, iProgressPercentage++, false /*bAutomaticallyChangeToStaticIPMode*/);
                }

                DebugMessage = sProgressMessagePrefix + ": Loading " + GetDeviceName() + " into OPC Server";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                LogManager.WriteMessage(DebugMessage);

                bool bLoadedSuccessfully = this._eurombusOPCService.LoadtheDevice(this._firmwareUpgradeDeviceInfo.DeviceInfo.NetworkNameForOPCServer);

                if (!bLoadedSuccessfully)
                {
                    DebugMessage = sProgressMessagePrefix + ": Unable to load " + GetDeviceName() + " into OPC Server using hostname " + this._firmwareUpgradeDeviceInfo.DeviceInfo.NetworkNameForOPCServer;
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                    LogManager.WriteMessage(DebugMessage);

                    // The fallback to the IP address happens once, and only when the record was
                    // not already set to use the IP. Setting the flag keeps later loads on the IP
                    // address.
                    if (!_firmwareUpgradeDeviceInfo.DeviceInfo.OPCServerShouldAlwaysUseIPAddress)
                    {
                        _eurombusOPCService.UnLoadThePort();
                    _firmwareUpgradeDeviceInfo.DeviceInfo.OPCServerShouldAlwaysUseIPAddress = true;
                        DebugMessage = sProgressMessagePrefix + ": Retrying using IP address " + _firmwareUpgradeDeviceInfo.DeviceInfo.IP + " instead of Hostname";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                    LogManager.WriteMessage(DebugMessage);
                    bLoadedSuccessfully = this._eurombusOPCService.LoadtheDevice(this._firmwareUpgradeDeviceInfo.DeviceInfo.IP);
                    if (!bLoadedSuccessfully)
                    {
                        DebugMessage = sProgressMessagePrefix + ": Unable to load " + GetDeviceName() + " into OPC Server";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                        LogManager.WriteMessage(DebugMessage);
                        _eurombusOPCService.UnLoadThePort();
                    }
                }
                }


                // The IP-mode checks need the device loaded into OPC, so they run only after a
                // successful load. A failed switch unloads the device and server.
                if (bLoadedSuccessfully)
                {
                    if (this._bCheckWhetherDeviceIsConfiguredPROFINETDCPMode_SetToStaticIP)
                    {
                        if (!CheckingIsDeviceIPModeSetToPROFINET_DCP(sProgressMessagePrefix, iProgressPercentage++))
                        {
                            _eurombusOPCService.AutomaticallyUnloadDevice(true);
                            _eurombusOPCService.UnLoadOPCServer();
                            return false; // fail
                        }
                    }

                    if (this._bCheckWhetherDeviceHasDHCPSelfAssignedLinkLocalAddressAndReconfiguredToStatic)
                    {
                        if (!CheckingIsDeviceIPModeSetToDHCPLinkLocal(sProgressMessagePrefix, iProgressPercentage++, true /*bAutomaticallyChangeToStaticIPMode*/))
                        {
                            _eurombusOPCService.AutomaticallyUnloadDevice(true);
                            _eurombusOPCService.UnLoadOPCServer();
                            return false; // fail
                        }
                    }
                }

                return bLoadedSuccessfully;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the clone path as CloneFileSavePath + "Clone-" + device address + postfix +
        /// ".uic". For example, a folder "D:\clones\" with postfix "-new" gives
        /// "D:\clones\Clone-&lt;address&gt;-new.uic". No separator is added, so the folder setting
        /// must end with one.
        /// </summary>
        protected string GenerateCloneFileName(FirmwareUpgradeData item, string postfix = "")
        {
            // Create a clone filename for a device
            string cloneFileName = String.Empty;
            try
            {
                string OPCRoot = _eurombusOPCService.GetOPCroot();
                string filename = _eurombusOPCService.GetMacAddressOfTheDevice(item.DeviceInfo.Type, OPCRoot);

                cloneFileName = _userConfigSettings.CloneFileSavePath + "Clone-" + filename + postfix + ".uic";

                return cloneFileName;
            }
            catch (Exception ex)
            {
                // On any exception the empty string is returned, which LoadCloneFile rejects, so
                // restoring from an unbuildable path fails.
                return cloneFileName;
            }
        }

        /// <summary>
        /// Restores a clone file into the device and records whether the user must check the
        /// restore report. An empty path returns false before the service is called.
        /// </summary>
        protected bool LoadCloneFile(string clonefile, FirmwareUpgradeData item)
        {
            // Load a clone file into a device
            if (string.IsNullOrEmpty(clonefile))
                return false;
            try
            {
                bool bUserNeedsToManuallyCheckCloneRestoreReport;
                bool bUserNeedsToManuallyCheckCloneRestoreReportAsNotAllItemsRestored;
                if (_eurombusOPCService.RestoreCloneFromFileToDevice(clonefile, item, out bUserNeedsToManuallyCheckCloneRestoreReport, out bUserNeedsToManuallyCheckCloneRestoreReportAsNotAllItemsRestored))
                {
                    // A successful restore flags manual checking if either output asks for it; the
                    // single | evaluates both values.
                    _bUserNeedsToManuallyCheckCloneRestoreReport = bUserNeedsToManuallyCheckCloneRestoreReport | bUserNeedsToManuallyCheckCloneRestoreReportAsNotAllItemsRestored;
                    return true;
                }
                else
                {
                    // A failed restore always flags manual checking. An exception, however,
                    // returns false without changing the flag.
                    _bUserNeedsToManuallyCheckCloneRestoreReport = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Could not Load Clone File:" + (ex.Message));
                return false;
            }
        }

        #endregion

        #region Common OPC server utility functions used by all devices

        /// <summary>
        /// Waits for a reboot. When the device is loaded, communication is paused for the minimum
        /// reboot time, the code waits for Modbus replies, then adds 5 seconds. Otherwise it just
        /// sleeps the minimum time, for example 20 seconds normally or 45 with a link-local
        /// address.
        /// </summary>
        protected void WaitForDeviceToReset(string sProgressMessagePrefix, int iProgressBarPosition)
        {
            string DebugMessage = sProgressMessagePrefix + ": Waiting for " + GetDeviceName() + " to restart";
            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
            LogManager.WriteMessage(DebugMessage);

            int iMinimumRebootTimeForAddressSpaceReload = GetMinimumDeviceRebootTimeInSeconds();

            if (_eurombusOPCService.IsDeviceLoadedIntoOPC())
            {
                //Set the comm port to enabled mode and wait for the device to restart
                _eurombusOPCService.DisableCommunicationCommand(iMinimumRebootTimeForAddressSpaceReload);
                _eurombusOPCService.WaitUntilDeviceRestartsTalkingMODBUS(IPAddress, iMinimumRebootTimeForAddressSpaceReload);

                Thread.Sleep(5000);
            }
            else
            {
                Thread.Sleep(iMinimumRebootTimeForAddressSpaceReload*1000);
            }
        }

        /// <summary>
        /// Sends an HTTP reset and retries once if the first request fails. It returns true if
        /// either attempt succeeds.
        /// </summary>
        protected bool ResetDeviceUsingHTTP(string sProgressMessagePrefix, int iProgressBarPosition)
        {
            bool boperationsuccessful = false;
            string DebugMessage = sProgressMessagePrefix + ": Resetting the " + GetDeviceName() + " using HTTP request";
            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
            LogManager.WriteMessage(DebugMessage);
            if (!_httpManager.ResetInstrument(IPAddress))
            {
                // Retry the reset once
                if (_httpManager.ResetInstrument(IPAddress))
                {
                    boperationsuccessful = true;
                }
            }
            else
            {
                boperationsuccessful = true;
            }
            return boperationsuccessful;
        }
        /// <summary>
        /// The reboot wait runs even when both reset requests failed, so the caller always pauses
        /// before continuing. The result reflects only the reset requests.
        /// </summary>
        protected bool ResetDeviceUsingHTTPAndWait(string sProgressMessagePrefix, int iProgressBarPosition)
        {
            //Reset the instrument using http
            bool boperationsuccessful = ResetDeviceUsingHTTP(sProgressMessagePrefix, iProgressBarPosition);

            //Wait until the device restarts
            WaitForDeviceToReset(sProgressMessagePrefix, iProgressBarPosition + 2);
            return boperationsuccessful;
        }

        /// <summary>
        /// Returns false when the OPC service cannot enter config mode. The password and connection
        /// advice is printed only when the caller asks for it.
        /// </summary>
        protected bool PutDeviceIntoConfigMode(FirmwareUpgradeData firmwareUpgradeDeviceInfo, string sProgressMessagePrefix, int iProgressBarPosition, bool bIfFailReportPasswordCheckingSuggestions = false)
        {
            //Put the device into the config mode
            if (!_eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo))
            {
                if (bIfFailReportPasswordCheckingSuggestions)
                {
                    string DebugMessage = string.Empty;
                DebugMessage = sProgressMessagePrefix + ": Unable to put " + GetDeviceName() + " into Configuration Mode";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                LogManager.WriteMessage(DebugMessage);
                DebugMessage = "Please check Comms Configuration Password and verify there have not been too many login attemps";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                LogManager.WriteMessage(DebugMessage);
                DebugMessage = "Ensure all instances of iTools and any other SCADA and monitoring systems are disconnected, including all those running on remote computers";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                LogManager.WriteMessage(DebugMessage);
                DebugMessage = "Try power-cycling the device, then changing the device into operator mode";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                LogManager.WriteMessage(DebugMessage);
            }
                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Leaving config mode restarts the device. A failure is logged one progress step later and
        /// not returned, so callers cannot tell it happened.
        /// </summary>
        protected void ExitConfigMode(FirmwareUpgradeData firmwareUpgradeDeviceInfo, string sProgressMessagePrefix, int iProgressBarPosition)
        {
            //Reset the device
            string DebugMessage = sProgressMessagePrefix + ": Resetting the " + GetDeviceName();
            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
            LogManager.WriteMessage(DebugMessage);
            if (!_eurombusOPCService.ExitConfigMode(firmwareUpgradeDeviceInfo))
            {
                DebugMessage = sProgressMessagePrefix + ": Resetting the " + GetDeviceName() + " was unsuccessful";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition+1);
                LogManager.WriteMessage(DebugMessage);
                return;
            }
        }

        /// <summary>
        /// Combines the restart with WaitForDeviceToReset, whose progress is one step after the
        /// restart message.
        /// </summary>
        protected void ExitConfigModeAndWait(FirmwareUpgradeData firmwareUpgradeDeviceInfo, string sProgressMessagePrefix, int iProgressBarPosition)
        {
            //Reset the device
            ExitConfigMode(firmwareUpgradeDeviceInfo, sProgressMessagePrefix, iProgressBarPosition);

            //Wait until the device restarts
            WaitForDeviceToReset(sProgressMessagePrefix, iProgressBarPosition + 1);
        }

       

        /// <summary>
        /// Reads the password-set register, up to 100 times when the waiting hook is true and once
        /// otherwise. A read value of 1 or 32768 returns false and any other value returns true. A
        /// failed read sleeps a second and tries again; if no read ever succeeds, the result stays
        /// false.
        /// </summary>
        protected bool DoesDeviceNeedCommsConfigPasswordSetting(string sProgressMessagePrefix, int iProgressBarPosition)
        {
            bool bDeviceNeedsCommsConfigPasswordSetting = false;

            int iCommsPasswordSetAddress = GetCommsPasswordSetAddress();
            long lCommsConfigPasswordIsSet = 0;
            
            // With the waiting hook true and a device that never answers, the loop takes about 100
            // seconds, one per failed attempt.
            int iTryCount = (KeepWaitingUntilInstrumentRespondsWithWhetherCommsPasswordIsSet())? 100:1 ;
            int iFriendlyMessageOffset = 0;
            // The friendly message is shown only on the first attempt (offset 0), and a successful
            // read breaks out before the one-second sleep.
            for (int i = 0; i < iTryCount; i++)
            {
            try
            {
                //Read the enableCommPasswords variable through http OPC communication
                    if (_eurombusOPCService.ReadValueDirectlyFromDevice(IPAddress, iCommsPasswordSetAddress, out lCommsConfigPasswordIsSet))
                {
                    //It will 1 for Instruments with password
                    //else it will be 0 or 32768
                    if (lCommsConfigPasswordIsSet == 1) 
                    {
                            bDeviceNeedsCommsConfigPasswordSetting = false;
                    }
                        else if (lCommsConfigPasswordIsSet == 32768)
                        {
                            bDeviceNeedsCommsConfigPasswordSetting = false;
                        }
                    else
                    {
                        bDeviceNeedsCommsConfigPasswordSetting = true;
                    }

                    break; // no longer need to keep trying after we have a value for the parameter
                }
            }
            catch (Exception ex)
            {
                bDeviceNeedsCommsConfigPasswordSetting = false; // do not know any better
            }
                // Reports friendly info about how long the device will be left waiting (for operations to complete)
                if (i == iFriendlyMessageOffset)
                {
                    string DebugMessage = string.Empty;
                    DebugMessage = sProgressMessagePrefix + ": Waiting for " + GetDeviceName() + " to respond to whether its Comms Config Password is setup";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                    LogManager.WriteMessage(DebugMessage);
                }
                Thread.Sleep(1000);
            }

            return bDeviceNeedsCommsConfigPasswordSetting;
        }


        /// <summary>
        /// Sets the comms password only when the device reports that it needs one. It prefers the
        /// new password over the current PassCode, and on success updates both _passCode and the
        /// record's PassCode. A device that needs no setting counts as properly set up.
        /// </summary>
        protected bool EnsureDeviceCommsConfigPasswordIsSetup(string sProgressMessagePrefix, int iProgressBarPosition)
        {
            // This is a Good Opportunity to try and enter the comms config password while there is no dialog on the screen
            bool bDevicePasswordIsProperlySetup = false;
            string DebugMessage = string.Empty;

            if (DoesDeviceNeedCommsConfigPasswordSetting(sProgressMessagePrefix, iProgressBarPosition))
            {
                string sPasswordToTry=string.Empty;
                // Look for the new comms config password
                if (this._newCommsConfigPassword != string.Empty)
                {
                    sPasswordToTry = this._newCommsConfigPassword;

                    DebugMessage = sProgressMessagePrefix + ": Ensuring " + GetDeviceName() + " has its New Comms Config Password setup";
                }
                else
                {
                    sPasswordToTry = this._firmwareUpgradeDeviceInfo.PassCode;
                    DebugMessage = sProgressMessagePrefix + ": Ensuring " + GetDeviceName() + " has its Comms Config Password setup";
                }

                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                LogManager.WriteMessage(DebugMessage);


                // The password tool is given the device's IP address as a "/ipaddress" argument,
                // together with the Modbus slave id and the chosen password.
                if (_eurombusOPCService.LaunchiDevPWSetup("/ipaddress " + IPAddress, _firmwareUpgradeDeviceInfo.DeviceInfo.SlaveId, sPasswordToTry))
                {
                    this._passCode = sPasswordToTry;
                    this._firmwareUpgradeDeviceInfo.PassCode = sPasswordToTry;                    // Automatically update the device info to use the new password for further use

                    DebugMessage = sProgressMessagePrefix + ": Successfully restored " + GetDeviceName() + "'s Comms Config Password";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                    LogManager.WriteMessage(DebugMessage);
                    bDevicePasswordIsProperlySetup = true;
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": Restoring " + GetDeviceName() + "'s Comms Config Password unsuccessful";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressBarPosition);
                    LogManager.WriteMessage(DebugMessage);
                    bDevicePasswordIsProperlySetup = false;
                }
            }
            else
            {
                LogManager.WriteMessage("Instrument's comms config password already setup (or does not need to be setup)");
                bDevicePasswordIsProperlySetup = true;
            }

            return bDevicePasswordIsProperlySetup;
        }

        /// <summary>
        /// Puts the device into firmware upgrade mode only if HTTP shows it is not already in it.
        /// It first makes sure the password is set, with one retry, then loads the device, leaves
        /// QuickStart, enters config mode and switches mode. A final HTTP check decides the result,
        /// so a failed config-mode step is only reported.
        /// </summary>
        protected bool PutDeviceInFirmwareUpgradeModeIfNotAlready(FirmwareUpgradeData item, string sProgressMessagePrefix, int iProgressPercentage)
        {
            string DebugMessage = string.Empty;

            if (!_httpManager.IsDeviceInFUPMode(null, item.DeviceInfo.IP, 3))
            {
                // But first make sure the password is setup
                if (!EnsureDeviceCommsConfigPasswordIsSetup(sProgressMessagePrefix + ": Checking Comms Config Password", iProgressPercentage))
                {
                    // Give it a second chance
                    EnsureDeviceCommsConfigPasswordIsSetup(sProgressMessagePrefix + ": Checking Comms Config Password", iProgressPercentage);
                }

                // QuickStart is exited only when the device could be loaded. A load failure does
                // not stop the attempt to enter config mode below.
                if (IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice(sProgressMessagePrefix, iProgressPercentage+1))
                {
                    // The Firmware upgrade does not work while the device is in QuickStart mode
                    EnsureExitQuickCode(sProgressMessagePrefix, iProgressPercentage + 2);
                }

                if (_eurombusOPCService.PutTheDeviceIntoConfigMode(item))
                {
                    DebugMessage = sProgressMessagePrefix + ": Enabling Firmware Upgrade mode and waiting for " + GetDeviceName() + " to re-establish communications";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 3);
                    LogManager.WriteMessage(DebugMessage);
                    if (!_eurombusOPCService.PutTheDeviceinFirmwareUpgradeMode(item, false))
                    {
                        DebugMessage = sProgressMessagePrefix + ": Switching to Firmware Upgrade mode unsuccessful";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 4);
                        LogManager.WriteMessage(DebugMessage);

                        DebugMessage = "Please check network connection and " + GetNameOfPassword() + " and try again";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 4);
                        LogManager.WriteMessage(DebugMessage);
                        return false;
                    }
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": Unable to put " + GetDeviceName() + " into Configuration Mode";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 3);
                    LogManager.WriteMessage(DebugMessage);
                    DebugMessage = "Please check network connection and " + GetNameOfPassword() + " and try again";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 3);
                    LogManager.WriteMessage(DebugMessage);
                }

                // The mode is confirmed again over HTTP because switching restarts the device.
                // This check alone decides success whenever the switch request itself did not
                // fail.
                if (!_httpManager.IsDeviceInFUPMode(null, item.DeviceInfo.IP, 3))
                {
                    DebugMessage = sProgressMessagePrefix + ": Switching to Firmware Upgrade mode unsuccessful";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 4);
                    LogManager.WriteMessage(DebugMessage);
                    return false;
                }
                return true;
            }
            else
            {
                return true; // Already in correct mode
            }
        }

        // Device Supports This Type Of Upgrade - All Devices Call This Function To Perform Upgrades
        protected bool Send_Firmware_Upgrade_To_Device(string upgradetype, string firmwareFilePath, string firmwarefilename, FirmwareUpgradeData item, string sProgressMessagePrefix, int iProgressPercentage)
        {
            // Sends a firmware image over TFTP after checking that HTTP status can be read. A bad
            // firmware or device status before sending is only noted. After a failed send, a
            // second status read decides: boot or firmware upgrade mode still returns true, while
            // an unreadable status, bad firmware, config mode or any other state returns false.
            try
            {
                string DebugMessage = string.Empty;
                
                //Before upgrading if the instrument is in the firmware upgrade mode check for instrument status
                DeviceStatus sts = _httpManager.GetDeviceStatusWithAutoRetries(item.DeviceInfo.IP, 3);

                if (!_httpManager.IsHTTPDeviceStatusValid(sts))
                {
                    if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(sts))
                    {
                        DebugMessage = sProgressMessagePrefix + ": The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                        LogManager.WriteMessage(DebugMessage);
                    }
                    else
                    {
                        DebugMessage = sProgressMessagePrefix + ": The device is not returning any status information.  Please power-cycle the device and try again";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                        LogManager.WriteMessage(DebugMessage);
                    }
                    return false;
                }

                //Check the Bad Firmware, if yes, Check the Bad Device
                if (_httpManager.IsTheFirmwareBad(sts, "firmware", item.DeviceInfo.IP))  
                {
                    // Just report this, dont return false...
                    DebugMessage = sProgressMessagePrefix + ": Note - " + GetDeviceName() + " is reporting firmware status as bad - upgrading may not be successful";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                }
                else if (_httpManager.IsTheFirmwareBad(sts, "device", item.DeviceInfo.IP))
                {
                    DebugMessage = sProgressMessagePrefix + ": Note - " + GetDeviceName() + " is reporting device status as bad - this is expected at this stage of the upgrade";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                }

                // Step L - Upgrade
                DebugMessage = sProgressMessagePrefix + ": Sending " + _tftpManager.GetDescriptiveStringOfUpgradeType(upgradetype) + " Upgrade to the " + GetDeviceName() + "";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage); // DebugMessage
                LogManager.WriteMessage(DebugMessage);

                // The virtual block size settings are passed through, and the OPC service and
                // device record are also passed to the TFTP helper.
                if(this._tftpManager.DoTFTPUpgrade(firmwareFilePath, upgradetype, item.DeviceInfo.IP, firmwarefilename, this._eurombusOPCService, item, GetDefaultTFTPBlockSize(), GetReduceTFTPBlockSizeOnRetry()))
                {
                    DebugMessage = sProgressMessagePrefix + ": " + _tftpManager.GetDescriptiveStringOfUpgradeType(upgradetype) + " Upgrade Successful";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                    LogManager.WriteMessage(DebugMessage);
                    return true;
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": Upgrade unsuccessful - unable to send upgrade using TFTP";  
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                    LogManager.WriteMessage(DebugMessage);

                    // The status is read again only after a failed transfer, to tell a firewall or
                    // network problem apart from a device that can still go on to the next steps.
                    sts = _httpManager.GetDeviceStatusWithAutoRetries(item.DeviceInfo.IP, 3);
                    if (!_httpManager.IsHTTPDeviceStatusValid(sts))
                    {
                        if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(sts))
                        {
                            DebugMessage = sProgressMessagePrefix + ": The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                            LogManager.WriteMessage(DebugMessage);
                        }
                        else
                        {
                            DebugMessage = sProgressMessagePrefix + ": The device is not returning any status information.  Please power-cycle the device and try again";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                            LogManager.WriteMessage(DebugMessage);
                        }
                        return false;
                    }
                    else if (_httpManager.IsTheFirmwareBad(sts, "firmware", item.DeviceInfo.IP))
                    {
                        DebugMessage = sProgressMessagePrefix + ": Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                        LogManager.WriteMessage(DebugMessage);
                        DebugMessage = sProgressMessagePrefix + ": You may want to also try rebooting your PC and trying again.";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1); // DebugMessage
                        LogManager.WriteMessage(DebugMessage);
                        DebugMessage = sProgressMessagePrefix + ": Upgrade unsuccessful - The firmware status is bad";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                        LogManager.WriteMessage(DebugMessage);
                        return false;
                    }
                    else if (_httpManager.IsDeviceInBootUpgradeMode(sts, item.DeviceInfo.IP, 3))
                    {
                        DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " in Boot mode - continuing as subsequent steps may be successful";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                        LogManager.WriteMessage(DebugMessage);
                        return true;
                    }
                    else if (_httpManager.IsDeviceInFUPMode(sts, item.DeviceInfo.IP, 3))
                    {
                        DebugMessage = sProgressMessagePrefix + ": continuing as subsequent steps may be successful";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                        LogManager.WriteMessage(DebugMessage);
                        return true;
                    }
                    else if (_httpManager.IsDeviceInConfigMode(sts, item.DeviceInfo.IP, 3))
                    {
                        DebugMessage = sProgressMessagePrefix + ": Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                        LogManager.WriteMessage(DebugMessage);
                        DebugMessage = sProgressMessagePrefix + ": You may want to also try rebooting your PC and trying again.";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1); // DebugMessage
                        LogManager.WriteMessage(DebugMessage);
                        return false;
                    }
                    return false;
                }
               
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Exception in Send_Firmware_Upgrade_To_Device function " + (ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Boot upgrade path: the device must first be in firmware upgrade mode. Then the boot file
        /// is uploaded over HTTP and the device reset. Progress runs at base, base+1 for the upload
        /// and base+2 for the result; any exception returns false.
        /// </summary>
        protected bool Send_Boot_Upgrade_To_Device(string bootUpgradeFilePath, FirmwareUpgradeData item, UIFirmwareupgradedata uiFirmwareData, string sProgressMessagePrefix, int iProgressPercentage)
        {
            try
            {
                //Put the device in firmware upgrade mode if not done already
                if (!PutDeviceInFirmwareUpgradeModeIfNotAlready(item, sProgressMessagePrefix, iProgressPercentage))
                {
                    return false;
                }

                string DebugMessage = string.Empty;

                if (this.PerformHTTP_Upgrade(bootUpgradeFilePath, item, uiFirmwareData, sProgressMessagePrefix, iProgressPercentage + 1))
                {

                    DebugMessage = sProgressMessagePrefix + ": Upgrade complete";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                    LogManager.WriteMessage(DebugMessage);
                    return true;
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": Upgrade unsuccessful";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                    LogManager.WriteMessage(DebugMessage);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Exception in Send_Boot_Upgrade_To_Device function " + (ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Uploads a boot upgrade to the device using HTTP and resets the device
        /// </summary>
        /// <param name="bootUpgradeFilePath"></param>
        /// <param name="item"></param>
        /// <param name="uiFirmwareData"></param>
        /// <param name="sProgressMessagePrefix"></param>
        /// <param name="iProgressPercentage"></param>
        /// <returns></returns>
        protected virtual bool PerformHTTP_Upgrade(string bootUpgradeFilePath, FirmwareUpgradeData item, UIFirmwareupgradedata uiFirmwareData, string sProgressMessagePrefix, int iProgressPercentage )
        {
            try
            {
                // A missing path or HTTP helper skips both the upload and the reset, and the
                // method returns false.
                if (!string.IsNullOrEmpty(bootUpgradeFilePath) && this._httpManager != null)
                {
                    string DebugMessage = sProgressMessagePrefix + ": Uploading boot upgrade using HTTP";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);

                    // The device is reset whether or not the upload was taken.
                    bool bUploaded = this._httpManager.UploadBootFileToDevice(item.DeviceInfo.IP, bootUpgradeFilePath);

                    // The reset and wait let the device start the uploaded boot image. The result
                    // reflects the upload and the HTTP reset request.
                    return ResetDeviceUsingHTTPAndWait(sProgressMessagePrefix, iProgressPercentage + 2) && bUploaded;
                 }
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Exception Caught while loading HTTP boot upgrade");
                return false;
            }

            return false;
        }

        #endregion

        #region Firmware Upgrade GUI Update Utility Operation Subfunctions

        /// <summary>
        /// Adds the log line to the device record on the UI thread, then updates the shared UI
        /// object and reports progress through the worker with the same percentage. Every
        /// exception, including one from the worker, is ignored, so reporting never interrupts an
        /// upgrade stage.
        /// </summary>
        protected virtual void UpdateLogInfoAndProgressInfo(string loginfo, string progressInfo, int percent)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() => 
                    { 
                        this._firmwareUpgradeDeviceInfo.AppendLogItems(loginfo); 
                    }));

                this._uiFirmwareUpgradeData.Progressinfo = progressInfo;
                this._uiFirmwareUpgradeData.Percentage = percent;
                this._backgroundWorker.ReportProgress(percent, _uiFirmwareUpgradeData);
            }
            catch (Exception ex)
            {
                
            }
        }
        #endregion

        #region Common Operation Functions For Support EPack and EPack Lite

        /// <summary>
        /// With EPack and EPack Lite QuickStart devices, the device may be in QuickStart mode,
        /// which will cause some actions to fail, such as firmware upgrade.
        /// Therefore this function is called to exit QuickStart mode (no harm is done if already not in QuickStart mode)
        /// </summary>
        /// <param name="sProgressMessagePrefix"></param>
        /// <param name="iProgressPercentage"></param>
        /// <returns></returns>
        public bool EnsureExitQuickCode(string sProgressMessagePrefix, int iProgressPercentage)
        {
            // The defaults apply to any type not listed below, so such devices also go through the
            // read-and-compare path. Since only the first two groups can set the QuickStart flag,
            // those devices are read but never written. The method returns true from its normal
            // path and false only after an exception.
            bool boperationsuccessful = false;
            try
            {
                string DebugMessage = string.Empty;

                string jBUS_QuickCodeRead_Index = "Access.Goto";
                string jBUS_QuickCodeWrite_Index = "Qcode.Finish";
                string jBUS_QuickCodeWrite_Value = "1";

                // For both listed groups the index and value are the same as the defaults; the
                // branches only make the chosen type explicit.
                if (this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack" ||
                    this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack2PH" ||
                    this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack3PH")
                {
                    jBUS_QuickCodeRead_Index = "Access.Goto";
                    jBUS_QuickCodeWrite_Index = "Qcode.Finish";
                    jBUS_QuickCodeWrite_Value = "1";
                }
                else if (this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite" ||
                         this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite2PH" ||
                         this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite3PH")
                {
                    jBUS_QuickCodeRead_Index = "Access.Goto";
                    jBUS_QuickCodeWrite_Index = "Qcode.Finish";
                    jBUS_QuickCodeWrite_Value = "1";
                }
                else if (this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPC2000" ||
                         this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "Mini8")
                {
                    // These types have no read index. The read-and-compare step is skipped and
                    // the exit is written; a device that accepts it restarts.
                    jBUS_QuickCodeRead_Index = "";
                    jBUS_QuickCodeWrite_Index = "Qcode.QuickCodeExit.SaveAndExit";
                    jBUS_QuickCodeWrite_Value = "1";
                }
                if (jBUS_QuickCodeRead_Index != "")
                {
                    string value = "";
                    // A failed read is retried once after a second. If the retry also fails, value
                    // holds whatever the service returned, and it is then simply compared with
                    // "3".
                    if (!_eurombusOPCService.ReadValueFromDevice(jBUS_QuickCodeRead_Index, out value))
                    {
                        // try again
                        Thread.Sleep(1000);
                        _eurombusOPCService.ReadValueFromDevice(jBUS_QuickCodeRead_Index, out value);
                    }

                    // Check whether the device is in QuickStart mode
                    bool bInQuickStartMode = false;

                    if (this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack" ||
                                                this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack2PH" ||
                                                this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack3PH")
                    {
                        // For these types a read value of "3" is taken as QuickStart mode. Any
                        // other value, including a failed read, skips the write.
                        if (value == "3")
                            bInQuickStartMode = true;
                    }
                    else if (this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite" ||
                         this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite2PH" ||
                         this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite3PH")
                    {
                        if (value == "3")
                            bInQuickStartMode = true;

                    }
                    // Writing the exit value restarts the device, so the reboot wait always
                    // follows. The write's own result is not checked.
                    if (bInQuickStartMode)
                    {
                        DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " currently in QuickStart Mode.  Requesting " + GetDeviceName() + " to exit QuickStart mode";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                        LogManager.WriteMessage(DebugMessage);
                        _eurombusOPCService.WriteValueToDevice(jBUS_QuickCodeWrite_Index, jBUS_QuickCodeWrite_Value);

                        WaitForDeviceToReset(sProgressMessagePrefix, iProgressPercentage + 2);
                        boperationsuccessful = true;


                    }
                    else
                    {
                        boperationsuccessful = true;
                    }

                }
                else
                {
                    // For the types without a read index, the reboot wait runs only when the write
                    // succeeded, since a device that rejects the write does not restart.
                    if (_eurombusOPCService.WriteValueToDevice(jBUS_QuickCodeWrite_Index, jBUS_QuickCodeWrite_Value))
                    {
                        WaitForDeviceToReset(sProgressMessagePrefix, iProgressPercentage + 2);
                    }
                    boperationsuccessful = true;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Failed to exit " + GetDeviceName() + " from QuickCode Mode.  Please check the  OPC server log for more information");
                boperationsuccessful = false;
            }

            return boperationsuccessful;
        }
        /// <summary>
        /// Only the two device groups listed below get QuickCode values. The passcode register is
        /// written, then after 100 ms the goto register, and the "leaving" message appears only if
        /// that second write succeeds. Other types write nothing, and the method returns true
        /// except after an exception.
        /// </summary>
        public bool PutDeviceIntoQuickCode(string sProgressMessagePrefix, int iProgressPercentage)
        {
            bool boperationsuccessful = false;
            try
            {
                string jBUS_QuickCodeRead_Index = "";
                string jBUS_QuickCodeRead_Value = "";

                string jBUS_QuickCodeWrite_Index = "";
                string jBUS_QuickCodeWrite_Value = "";

                if (this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack" ||
                    this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack2PH" ||
                    this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPack3PH")
                {
                    jBUS_QuickCodeRead_Index = "Access.Goto";
                    jBUS_QuickCodeRead_Value = "3";

                    jBUS_QuickCodeWrite_Index = "Access.Passcode";
                    jBUS_QuickCodeWrite_Value = "4";

                }
                else if (this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite" ||
                         this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite2PH" ||
                         this._firmwareUpgradeDeviceInfo.DeviceInfo.Type == "EPackLite3PH")
                {
                    jBUS_QuickCodeRead_Index = "Access.Goto";
                    jBUS_QuickCodeRead_Value = "3";

                    jBUS_QuickCodeWrite_Index = "Access.Passcode";
                    jBUS_QuickCodeWrite_Value = "4";
                }
                // An empty write index means the type has no QuickCode handling, so nothing is
                // sent to the device.
                if (jBUS_QuickCodeWrite_Index != "")
                {
                    this._eurombusOPCService.WriteValueToDevice(jBUS_QuickCodeWrite_Index, jBUS_QuickCodeWrite_Value);

                    Thread.Sleep(100);

                    if (this._eurombusOPCService.WriteValueToDevice(jBUS_QuickCodeRead_Index, jBUS_QuickCodeRead_Value))
                    {

                        string DebugMessage = sProgressMessagePrefix + ": Leaving " + GetDeviceName() + " in QuickCode mode";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                        LogManager.WriteMessage(DebugMessage);
                    }

                    Thread.Sleep(100);
                }
                else
                {
                    boperationsuccessful = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Failed to put " + GetDeviceName() + " into QuickCode Mode.  Please check the  OPC server log for more information");
                boperationsuccessful = false;
            }

            return boperationsuccessful;
        }

        #endregion

        #region Common functions that manage the procedure of changing IPModes prior to upgrade (PROFINET DCP Change To Static, DHCP Link-Local Reconfigure To Static )

        /// <summary>
        /// The idea with virtualizing this function is that different devices can specify what on that device is to be used to override the global variables declared above
        /// Reassigning the global variables is conveniently required for clean common code in a number of places
        /// 
        /// </summary>
        /// <param name="sProgressMessagePrefix"></param>
        /// <param name="iProgressPercentage"></param>
        /// <returns></returns>
        protected virtual bool CheckingIsDeviceIPModeSetToPROFINET_DCP(string sProgressMessagePrefix, int iProgressPercentage)
        {
            // When the device hook reports PROFINET DCP, the device is marked for later restore,
            // its state recorded, and it is switched to static IP. It then reboots and re-enters
            // config mode. The check fails if recording or switching fails, and succeeds at once
            // when DCP is not detected.
            bool boperationsuccessful = false; 

            if (PROFINET_DCP_Handling_IsDeviceIPModeSetToPROFINET_DCP())
            {
                this._bIPMode_Common_Handling_DeviceHadPROFINETDCPEnabled = true;

                string DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + "'s IP Mode (PROFINET DCP) is incompatible with Firmware Upgrade.";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                LogManager.WriteMessage(DebugMessage);

                //Record the current IP Mode setup
                if (IPMode_Common_Handling_RecordDeviceCurrentIPModeState(sProgressMessagePrefix, iProgressPercentage + 1))
                {
                    DebugMessage = sProgressMessagePrefix + ": Temporarily reconfiguring " + GetDeviceName() + " to Static IP mode with IP Address " + IPMode_Common_Handling_GetHumanDisplayableIPAddress();
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                    LogManager.WriteMessage(DebugMessage);

                    //Change the device to the static IPMode
                    if (IPMode_Common_Handling_ChangeDeviceIPModeToStatic())
                    {
                        DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " temporarily reconfigured to Static IP Address " + IPMode_Common_Handling_GetHumanDisplayableIPAddress();
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 3);
                        LogManager.WriteMessage(DebugMessage);

                        DebugMessage = sProgressMessagePrefix + ": Device will be restored to PROFINET DCP following a successful upgrade";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 3);
                        LogManager.WriteMessage(DebugMessage);

                        //Restart the device by exiting config mode
                        _eurombusOPCService.ExitConfigMode(_firmwareUpgradeDeviceInfo);

                        //Wait for reset of the device
                        WaitForDeviceToReset(sProgressMessagePrefix, iProgressPercentage + 4);

                        // Config mode is entered again after the reboot, because the caller
                        // expects the device to still be in config mode when this returns. The
                        // one-second pause follows.
                        _eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo);
                        Thread.Sleep(1000);

                        boperationsuccessful = true;
                    }
                    else
                    {
                        DebugMessage = sProgressMessagePrefix + ": Unable to change " + GetDeviceName() + "'s network to Static IP Mode - cannot continue";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                        LogManager.WriteMessage(DebugMessage);
                        boperationsuccessful = false;
                    }
                }
                else
                {
                    boperationsuccessful = false;
                }
            }
            else
            {
                this._bIPMode_Common_Handling_DeviceHadPROFINETDCPEnabled = false;
                boperationsuccessful = true;
            }
            return boperationsuccessful;
        }
        /// <summary>
        /// The false default means the base class never detects PROFINET DCP, so that check always
        /// passes unless a derived class overrides this.
        /// </summary>
        protected virtual bool PROFINET_DCP_Handling_IsDeviceIPModeSetToPROFINET_DCP()
        {
            return false;
        }

        // Serve dual purpose, to report is if in this DHCP mode irrespective of whether the change to Static process takes place or not
        protected virtual bool CheckingIsDeviceIPModeSetToDHCPLinkLocal(string sProgressMessagePrefix, int iProgressPercentage, bool bAutomaticallyChangeToStaticIPMode)
        {
            // Handles a self-assigned link-local address in one of three ways. It switches to
            // static when asked and the device supports it, returns false when asked but recording
            // or the switch fails, or, when not asked, only marks the address active and returns
            // true. A normal address clears both flags.
            bool boperationsuccessful = false;

            if (DHCP_SelfAssigned_LinkLocal_Address_Handling_IsDeviceIPModeSetToDHCPSelfAssignedLinkLocal())
            {
                // Both the caller's request and the device hook must agree. If either is false,
                // the informational branch below is taken instead.
                if (bAutomaticallyChangeToStaticIPMode && DHCP_SelfAssigned_LinkLocal_Address_Handling_DoesDeviceSupportOrRequireSwitchingtoStaticIP())
                {
                    this._bIPMode_Common_Handling_DeviceHadDHCPSelfAssignedLinkLocalAddress = true;

                    string DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + "'s IP Mode (DHCP with self-assigned Link-Local address) is incompatible with " + GetUpgradeName() + ".";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                    LogManager.WriteMessage(DebugMessage);


                    //Record the current IP Mode setup
                    if (IPMode_Common_Handling_RecordDeviceCurrentIPModeState(sProgressMessagePrefix, iProgressPercentage + 1))
                    {
                        DebugMessage = sProgressMessagePrefix + ": Temporarily reconfiguring " + GetDeviceName() + " to Static IP mode with IP Address " + IPMode_Common_Handling_GetHumanDisplayableIPAddress();
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                        LogManager.WriteMessage(DebugMessage);

                        //Change the device to the static IPMode
                        if (IPMode_Common_Handling_ChangeDeviceIPModeToStatic())
                        {
                            DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " temporarily reconfigured to Static IP Address " + IPMode_Common_Handling_GetHumanDisplayableIPAddress();
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 3);
                            LogManager.WriteMessage(DebugMessage);

                            DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " will be restored to DHCP mode following a successful upgrade";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 3);
                            LogManager.WriteMessage(DebugMessage);

                            //Restart the device by exiting config mode
                            _eurombusOPCService.ExitConfigMode(_firmwareUpgradeDeviceInfo);

                            //Wait for reset of the device
                            WaitForDeviceToReset(sProgressMessagePrefix, iProgressPercentage + 4);

                            _eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo);
                            Thread.Sleep(1000);
                            boperationsuccessful = true;
                            // After the switch to a static address the active flag is cleared, so
                            // later reboot waits return to 20 seconds.
                            this._bIPMode_Common_Handling_DeviceHas_DHCP_SelfAssigned_Linklocal_Address_Active = false;
                        }
                        else
                        {
                            DebugMessage = sProgressMessagePrefix + ": Unable to change " + GetDeviceName() + "'s network to Static IP Mode - cannot continue";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                            LogManager.WriteMessage(DebugMessage);

                            DebugMessage = sProgressMessagePrefix + ": Checking provided password";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 2);
                            LogManager.WriteMessage(DebugMessage);

                            boperationsuccessful = false;
                        }
                    }
                    else
                    {
                        boperationsuccessful = false;
                    }
                }
                else
                {
                    // Marking the address active raises later reboot waits to 45 seconds, because
                    // the device needs time to assign itself an address again after each restart.
                    this._bIPMode_Common_Handling_DeviceHas_DHCP_SelfAssigned_Linklocal_Address_Active = true;

                    string DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + "'s network configured for DHCP and self assigned Link-Local Address " + IPMode_Common_Handling_GetHumanDisplayableIPAddress();
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);

                    DebugMessage = GetDeviceName() + " restarts will take longer to allow time for the device's networking to self-assign its Link-Local Address";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);

                    // The warning is shown only when loading uses the IP address, since a
                    // link-local address may change across a restart while a hostname would still
                    // resolve.
                    if (_firmwareUpgradeDeviceInfo.DeviceInfo.OPCServerShouldAlwaysUseIPAddress)
                    {
                        DebugMessage = "Note that because the " + GetDeviceName() + " has a Self-Assigned Link-Local address, the upgrade and/or clone file restore may be unsuccessful if the device's IP address changes during the upgrade process";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                        LogManager.WriteMessage(DebugMessage);
                    }
                    

                    boperationsuccessful = true;
                }

            }
            else
            {
                // Both flags are cleared so that no DHCP restore takes place and reboot waits use
                // the normal 20 seconds.
                this._bIPMode_Common_Handling_DeviceHadDHCPSelfAssignedLinkLocalAddress = false;
                this._bIPMode_Common_Handling_DeviceHas_DHCP_SelfAssigned_Linklocal_Address_Active = false;
                boperationsuccessful = true;
            }

            return boperationsuccessful;
        }

        /// <summary>
        /// Restores the device's IP Mode to its original setting (PROFINET DCP or DHCP) if it was changed before the upgrade
        /// </summary>
        /// <param name="sProgressMessagePrefix"></param>
        /// <param name="iProgressPercentage"></param>
        /// <returns></returns>
        protected virtual bool RestoreDeviceIPModeSetToOriginal(string sProgressMessagePrefix, int iProgressPercentage)
        {
            // Runs only when the device was switched from PROFINET DCP or link-local DHCP. It
            // reverts through the derived hook, reboots and re-enters config mode. It returns true
            // in every branch; a failed revert is reported with a manual-restore warning instead.
            bool boperationsuccessful = false;

            if (IPMode_Common_Handling_DoesDeviceIPModeRestoringToPROFINET_DCP() || IPMode_Common_Handling_DoesDeviceIPModeRestoringToDHCP())
            {
                string DebugMessage = string.Empty;
                if (IPMode_Common_Handling_DoesDeviceIPModeRestoringToPROFINET_DCP())
                {
                    DebugMessage = sProgressMessagePrefix + ": Restoring " + GetDeviceName() + "'s IP Mode to PROFINET DCP";
                }
                else if (IPMode_Common_Handling_DoesDeviceIPModeRestoringToDHCP())
                {
                    DebugMessage = sProgressMessagePrefix + ": Restoring " + GetDeviceName() + "'s IP Mode to DHCP";
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": Restoring " + GetDeviceName() + "'s IP Mode";
                }
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);


                // The reboot is needed for the restored IP mode to take effect. The device is put
                // back into config mode afterwards so that FinalUnloadAndTidyUp can go on writing
                // to it.
                if (IPMode_Common_Handling_RestoreDeviceIPModeToOriginal())
                {
                    //Restart the device by exiting config mode
                    _eurombusOPCService.ExitConfigMode(_firmwareUpgradeDeviceInfo);

                    //Wait for reset of the device
                    WaitForDeviceToReset(sProgressMessagePrefix, iProgressPercentage + 4);

                    _eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo);
                    Thread.Sleep(1000);
                    boperationsuccessful = true;
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": Unable to restore IPMode to DHCP";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                    LogManager.WriteMessage(DebugMessage);

                    DebugMessage = sProgressMessagePrefix + ": *** WARNING ***  YOU WILL NEED TO MANUALLY RESTORE IPMode to DHCP";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage + 1);
                    LogManager.WriteMessage(DebugMessage);

                    boperationsuccessful = true;
                }
            }
            else
            {
                boperationsuccessful = true;
            }

            return boperationsuccessful;
        }

        /// <summary>
        /// Returns true if the device's IP address is a self-assigned Link-Local address
        /// </summary>
        /// <returns></returns>
        protected virtual bool DHCP_SelfAssigned_LinkLocal_Address_Handling_IsDeviceIPModeSetToDHCPSelfAssignedLinkLocal()
        {
             // Detection relies only on the device record's address check, not on a read from the
             // device.
             bool boperationsuccessful = false;
             if (_firmwareUpgradeDeviceInfo.DeviceInfo.IsIPAddressSelfAssignedLinkLocal())
             {
                 boperationsuccessful = true;
             }
             return boperationsuccessful;
        }
        /// <summary>
        /// The true default means a detected link-local device is switched to static whenever the
        /// caller asks for it.
        /// </summary>
        protected virtual bool DHCP_SelfAssigned_LinkLocal_Address_Handling_DoesDeviceSupportOrRequireSwitchingtoStaticIP() // By default switching is required for self assigned link local address
        {
            return true;
        }


        protected virtual bool DHCP_SelfAssigned_LinkLocal_Address_Handling_RestoreDeviceIPModeToDHCP()
        {
            bool boperationsuccessful = false;
            return boperationsuccessful;
        }


        // These ones are candidates for standardisation - i.e. Most devices have the same kind of handling
        protected virtual bool IPMode_Common_Handling_DoesDeviceIPModeRestoringToPROFINET_DCP()
        {
            // Reports whether a PROFINET DCP restore is pending, which both the restore and the
            // failure advice check.
            return this._bIPMode_Common_Handling_DeviceHadPROFINETDCPEnabled;
        }
        /// <summary>
        /// Reports whether a DHCP restore is pending after a link-local address was switched to
        /// static.
        /// </summary>
        protected virtual bool IPMode_Common_Handling_DoesDeviceIPModeRestoringToDHCP()
        {
            return this._bIPMode_Common_Handling_DeviceHadDHCPSelfAssignedLinkLocalAddress;
        }

        protected  virtual bool IsDHCP_LinkLocal_Address_Active()
        {
            // Read by GetMinimumDeviceRebootTimeInSeconds to choose between the 20- and 45-second
            // wait.
            return this._bIPMode_Common_Handling_DeviceHas_DHCP_SelfAssigned_Linklocal_Address_Active;
        }
        /// <summary>
        /// With this false default, a device found in PROFINET DCP or in switchable link-local mode
        /// fails its IP-mode check. Derived classes must override this together with the
        /// static-change and restore hooks.
        /// </summary>
        protected virtual bool IPMode_Common_Handling_RecordDeviceCurrentIPModeState(string sProgressMessagePrefix, int iProgressPercentage)
        {
            return false;
        }
        /// <summary>
        /// The address shown in the "temporarily reconfiguring" messages; by default it is the
        /// original-address field.
        /// </summary>
        protected virtual string IPMode_Common_Handling_GetHumanDisplayableIPAddress()
        {
            return this._sIPMode_Common_Handling_DeviceOriginalIPAddress;
        }
        protected virtual bool IPMode_Common_Handling_DoesDeviceIPModeRestoringToOriginal()
        {
            return this._bIPMode_Common_Handling_DeviceNeedsIPModeRestoringToOriginalAfterUpgrade;
        }
        /// <summary>
        /// Default false: with no override, a recorded device cannot be switched to static, and the
        /// IP-mode check fails with "cannot continue".
        /// </summary>
        protected virtual bool IPMode_Common_Handling_ChangeDeviceIPModeToStatic()
        {
            return false;
        }
        /// <summary>
        /// Default false: with no override, the restore reports that the IP mode must be restored
        /// by hand.
        /// </summary>
        protected virtual bool IPMode_Common_Handling_RestoreDeviceIPModeToOriginal()
        {
            return false;
        }

        /// <summary>
        /// Returns 20 seconds normally and 45 while a link-local address is active. The value is
        /// passed to DisableCommunicationCommand, used for the Modbus wait and used for the plain
        /// sleep in WaitForDeviceToReset.
        /// </summary>
        protected virtual int GetMinimumDeviceRebootTimeInSeconds()
        {
            int iMinimumRebootTimeForAddressSpaceReload = 20;
            if (IsDHCP_LinkLocal_Address_Active())
            {
                // Self-Assigned Link-Local devices can take much longer to hand over access from DCP or DHCP lost server-assigned IP Address to self-assigned Link-Local IP Addresses on a restart
                iMinimumRebootTimeForAddressSpaceReload = 45;
            }
            return iMinimumRebootTimeForAddressSpaceReload;
        }

        #endregion

        #region Common Checks

        /// <summary>
        /// Decides how the device is reached by probing register 121. It tries the hostname, then
        /// the hostname with EnableHostNameFQDN flipped, then the IP address. On success it sets
        /// OPCServerShouldAlwaysUseIPAddress to false for either hostname attempt and to true for
        /// the IP. A flipped FQDN flag stays flipped even when the later attempts fail.
        /// </summary>
        protected virtual bool DetermineWhetherDeviceCanBeAccessUsingHostName(string sProgressMessagePrefix, int iProgressPercentage)
        {
            bool boperationsuccessful = false;
            
            
            try
            {                
                string DebugMessage = sProgressMessagePrefix + ": Determining whether " + GetDeviceName() + " can be reached using its hostname " + HostName;
                LogManager.WriteMessage(DebugMessage);

                // Only whether the read succeeds matters; the value read into lvalue is ignored.
                long lvalue = -1;
                int iAddress = 121;

                // >> Test direct with Device Hostname
                if (_eurombusOPCService.ReadValueDirectlyFromDevice(HostName, iAddress, out lvalue))
                {
                    this._firmwareUpgradeDeviceInfo.DeviceInfo.OPCServerShouldAlwaysUseIPAddress = false;
                    DebugMessage = sProgressMessagePrefix + ": Successfully reached " + GetDeviceName() + " using its hostname " + HostName;
                    LogManager.WriteMessage(DebugMessage);
                    boperationsuccessful = true;
                }
                else
                {
                    // >> Flip the FQDN setting, and try once again
                    this._firmwareUpgradeDeviceInfo.DeviceInfo.EnableHostNameFQDN = !this._firmwareUpgradeDeviceInfo.DeviceInfo.EnableHostNameFQDN;
                    // HostName is read again here, so this probe uses the hostname under the
                    // flipped FQDN setting.
                    if (_eurombusOPCService.ReadValueDirectlyFromDevice(HostName, iAddress, out lvalue))
                    {
                        this._firmwareUpgradeDeviceInfo.DeviceInfo.OPCServerShouldAlwaysUseIPAddress = false;
                        if (this._firmwareUpgradeDeviceInfo.DeviceInfo.EnableHostNameFQDN)
                        {
                            DebugMessage = sProgressMessagePrefix + ": Successfully reached " + GetDeviceName() + " using its hostname " + HostName + " with FQDN enabled (trailing '.')";
                        }
                        else
                        {
                            DebugMessage = sProgressMessagePrefix + ": Successfully reached " + GetDeviceName() + " using its hostname " + HostName + " with FQDN disabled (no trailing '.')";
                        }
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                        LogManager.WriteMessage(DebugMessage);
                        boperationsuccessful = true;
                    }
                    else
                    {
                        // >> The instrument cannot be reached using its hostname, test whether it can be reached through its IP Address
                        if (_eurombusOPCService.ReadValueDirectlyFromDevice(IPAddress, iAddress, out lvalue))
                        {
                            // The IP is recorded as the address to use for later OPC loads.
                            this._firmwareUpgradeDeviceInfo.DeviceInfo.OPCServerShouldAlwaysUseIPAddress = true;
                            DebugMessage = sProgressMessagePrefix + ": Unable to reach " + GetDeviceName() + " using its hostname " + HostName + " - however was successful using its IP address " + IPAddress;
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                            LogManager.WriteMessage(DebugMessage);
                            boperationsuccessful = true;
                        }
                        else
                        {   
                            // >>  Finally  - unable to reach it either way, so there is nothing more specific we can do than fail
                            DebugMessage = sProgressMessagePrefix + ": Unable to reach " + GetDeviceName() + " using either its hostname " + HostName + " or IP address " + IPAddress;
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                            LogManager.WriteMessage(DebugMessage);
                            DebugMessage = sProgressMessagePrefix + ": Try power-cycling the device, then changing the device into operator mode";
                            UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                            LogManager.WriteMessage(DebugMessage);
                            boperationsuccessful = false;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Exception in DetermineWhetherDeviceCanBeAccessUsingHostName");
                boperationsuccessful = false;
            }

            return boperationsuccessful;

        }

        /// <summary>
        /// Checks that two simultaneous TCP socket connections can be established to the device
        /// </summary>
        /// <returns></returns>
        protected virtual bool DoesDeviceHaveSufficientTCPSocketsAvailable(string sProgressMessagePrefix, int iProgressPercentage)
        {
                      
            // Opens two independent test connections to the device's IP, one per separate service
            // instance, to prove it can accept two at once. Both are disconnected on every path
            // that does not throw, and an exception returns false.
            bool boperationsuccessful = false;
            try
            {
                string DebugMessage = sProgressMessagePrefix + ": Determining whether " + GetDeviceName() + " has sufficient network connections available";
                LogManager.WriteMessage(DebugMessage);


                Evritor.CommonServices.EurombusOPCService noOPCConnectionDevice1 = new EurombusOPCService();
                Evritor.CommonServices.EurombusOPCService noOPCConnectionDevice2 = new EurombusOPCService();
                
                int iAddress = 121;
                bool bIsDestroyConnectionsRequired = false;

                if (noOPCConnectionDevice1.TCPSocketTest_Connect(IPAddress, iAddress)) 
                {
                    
                    // The second connection is tried only if the first opened, so "only 1 could be
                    // established" means the device accepted exactly one.
                    if (noOPCConnectionDevice2.TCPSocketTest_Connect(IPAddress, iAddress)) 
                    {
                        //We are okay
                        DebugMessage = sProgressMessagePrefix + ": Successfully established 2 simultaneous network connections to the " + GetDeviceName();
                        LogManager.WriteMessage(DebugMessage);

                      
                        boperationsuccessful = true;
                        bIsDestroyConnectionsRequired = false;
                    }
                    else
                    {
                        DebugMessage = sProgressMessagePrefix + ": Unable to established 2 simultaneous network connections to the " + GetDeviceName() + " - only 1 could be established";
                        UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                        LogManager.WriteMessage(DebugMessage);
                        bIsDestroyConnectionsRequired = true;
                      

                        boperationsuccessful = false;
                    }
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": Unable to established any connections to the " + GetDeviceName() + " using its IP Address " + IPAddress;
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                    LogManager.WriteMessage(DebugMessage);
                    DebugMessage = "Check your network connection to the " + GetDeviceName() + ".";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                    LogManager.WriteMessage(DebugMessage);

                    bIsDestroyConnectionsRequired = true;
                
                    boperationsuccessful = false;
                }

                // The disconnect and power-cycle advice is shown whenever fewer than two
                // connections were made.
                if (bIsDestroyConnectionsRequired)
                {
                  
                    // Provide universal how to resolve actions here in the most common order
                    DebugMessage = "Ensure all instances of iTools and any other SCADA and monitoring systems are disconnected, including all those running on remote computers";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage++);
                    LogManager.WriteMessage(DebugMessage);

                    DebugMessage = "Try power-cycling the device, then changing the device into operator mode";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);

                }

                // Both disconnects are called even when a connect failed, releasing whatever was
                // opened before the instances are dropped.
                noOPCConnectionDevice2.TCPSocketTest_Disconnect();
                noOPCConnectionDevice1.TCPSocketTest_Disconnect();

                noOPCConnectionDevice1 = null;
                noOPCConnectionDevice2 = null;

            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("Exception in DoesDeviceHaveSufficientTCPSocketsAvailable");
                boperationsuccessful = false;
            }

            return boperationsuccessful;
        }
        
        #endregion

        #region Device Status Verification functions

        // Virtualize to add extra conditions in derived classes
        protected virtual bool CheckDeviceStatus_ConfirmHTTPDisabled(string sProgressMessagePrefix, int iProgressPercentage)
        {
            // Success means either an unreadable status (HTTP is expected to be off) or a device
            // in config or operator mode. A bad firmware or device status, or a device still in
            // boot or firmware upgrade mode, fails, as does any state matched by none of these
            // checks.
            bool bUpgradeAppearsSuccessful = false;
            string DebugMessage = string.Empty;

            DeviceStatus deviceSts = _httpManager.GetDeviceStatusWithAutoRetries(this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 1);
            if (!_httpManager.IsHTTPDeviceStatusValid(deviceSts))
            {
                bUpgradeAppearsSuccessful = true;
            }
            else if (_httpManager.IsTheFirmwareBad(deviceSts, "firmware", this._firmwareUpgradeDeviceInfo.DeviceInfo.IP))
            {

                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is reporting firmware status as bad - upgrade may not be successful";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsTheFirmwareBad(deviceSts, "device", this._firmwareUpgradeDeviceInfo.DeviceInfo.IP))
            {

                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is reporting device status as bad - upgrade may not be successful";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsDeviceInBootUpgradeMode(deviceSts, this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3))
            {
                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is still in Boot Upgrade mode - upgrade may not be successfull";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);
                DebugMessage = sProgressMessagePrefix + ": Check that the Boot Upgrade and Firmware Upgrade UPF files are compatible and try again";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);
                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsDeviceInFUPMode(deviceSts, this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3))
            {
                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is still in Firmware Upgrade mode - upgrade may not be successful";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsDeviceInConfigMode(deviceSts, this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3))
            {
                bUpgradeAppearsSuccessful = true;
            }
            else if (_httpManager.IsDeviceInOperatorMode(deviceSts, this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3))
            {
                bUpgradeAppearsSuccessful = true;
            }

            return bUpgradeAppearsSuccessful;
        }

        /// <summary>
        /// Unlike the disabled check, this one needs a readable status and fails on an unreadable
        /// one. It then passes any state that is not bad and not in boot or firmware upgrade mode.
        /// Status is read with up to 3 attempts.
        /// </summary>
        protected virtual bool CheckDeviceStatus_ConfirmHTTPEnabledNotInFUMode(string sProgressMessagePrefix, int iProgressPercentage)
        {
            bool bUpgradeAppearsSuccessful = false;
            string DebugMessage = string.Empty;

            DeviceStatus deviceSts = _httpManager.GetDeviceStatusWithAutoRetries(this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3);
            if (!_httpManager.IsHTTPDeviceStatusValid(deviceSts))
            {
                if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(deviceSts))
                {
                    DebugMessage = sProgressMessagePrefix + ": The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                }
                else
                {
                    DebugMessage = sProgressMessagePrefix + ": The device is not returning any status information.  Please power-cycle the device and try again";
                    UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                    LogManager.WriteMessage(DebugMessage);
                }

                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsTheFirmwareBad(deviceSts, "firmware", this._firmwareUpgradeDeviceInfo.DeviceInfo.IP))
            {

                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is reporting firmware status as bad - upgrade may not be successful";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsTheFirmwareBad(deviceSts, "device", this._firmwareUpgradeDeviceInfo.DeviceInfo.IP))
            {

                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is reporting device status as bad - upgrade may not be successful";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsDeviceInBootUpgradeMode(deviceSts, this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3))
            {
                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is still in Boot Upgrade mode - upgrade may not be successfull";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                bUpgradeAppearsSuccessful = false;
            }
            else if (_httpManager.IsDeviceInFUPMode(deviceSts, this._firmwareUpgradeDeviceInfo.DeviceInfo.IP, 3))
            {
                DebugMessage = sProgressMessagePrefix + ": " + GetDeviceName() + " is still in Firmware Upgrade mode -upgrade may not be successful";
                UpdateLogInfoAndProgressInfo(DebugMessage, DebugMessage, iProgressPercentage);
                LogManager.WriteMessage(DebugMessage);

                bUpgradeAppearsSuccessful = false;
            }
            else
            {
                bUpgradeAppearsSuccessful = true;
            }
            return bUpgradeAppearsSuccessful;
        }

        #endregion
    }
}
