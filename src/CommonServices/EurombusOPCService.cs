/*
 * Carries out the plugins' device operations over Modbus TCP: each register read or write opens
 * its own TCP connection to the device, sends one frame and closes. Named parameters map to
 * holding register addresses, and most public methods act on the device set by LoadtheDevice, so
 * that call must succeed first. After an unload, those methods return false. Mode changes are
 * writes to Instrument.Mode, and restarts are followed by polling whether Instrument.Id can be
 * read. Messages go to EurombusOPCOnLogUpdateEvent subscribers when there are any, and otherwise
 * to LogManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Evritor.UpgradeUtility;

namespace Evritor.CommonServices
{
    /// <summary>
    /// What the plugins ask of the device through the OPC server. The OPC server cannot be had, so
    /// this class reaches the device's parameters over Modbus TCP itself and keeps what the server
    /// would keep: whether it is loaded, the loaded device and the installed IDMs.
    /// </summary>
    public class EurombusOPCService
    {
        /// <summary>
        /// 502 is the standard Modbus TCP port.
        /// </summary>
        private const int _modbusPort = 502;
        /// <summary>
        /// Limits the connect wait and each later send and receive, so one attempt at a silent
        /// device takes up to about two seconds.
        /// </summary>
        private const int _timeoutMilliseconds = 2000;
        private const int _pollMilliseconds = 200;
        /// <summary>
        /// Used twice in a firmware upgrade mode change: once for the device to go silent and once
        /// for it to answer again, so the wait can reach about 40 seconds.
        /// </summary>
        private const int _restartSeconds = 20;
        /// <summary>
        /// Unit identifier put in every frame, except the password writes in LaunchiDevPWSetup,
        /// which use the caller's slave id.
        /// </summary>
        private const byte _unitId = 255;
        /// <summary>
        /// These are the Modbus function codes for reading holding registers (3) and writing one
        /// register (6).
        /// </summary>
        private const byte _readHoldingRegisters = 3;
        private const byte _writeSingleRegister = 6;

        /// <summary>
        /// Values of the Instrument.Mode register. Program compares the text "2" with the firmware
        /// upgrade mode.
        /// </summary>
        private const ushort _operatorMode = 0;
        private const ushort _configurationMode = 1;
        private const ushort _firmwareUpgradeMode = 2;

        /// <summary>
        /// The device's named parameters and their register addresses.
        /// </summary>
        private static readonly Dictionary<string, int> _parameterAddresses = new Dictionary<string, int>
        {
            { "Instrument.Id", 121 },
            { "Instrument.Version", 122 },
            { "Comms.PasswordSet", 128 },
            { "Comms.Password", 129 },
            { "Instrument.Mode", 130 },
            { "Access.Passcode", 131 },
            { "Access.Goto", 132 },
            { "Qcode.Finish", 133 },
            { "Qcode.QuickCodeExit.SaveAndExit", 133 },
            { "Comms.HTTPEnable", 134 },
            { "Comms.MAC", 135 },
            { "Comms.UnitId", 140 },
            { "Comms.Timeout", 141 },
            { "Loop.Setpoint", 150 },
            { "Loop.ProportionalBand", 151 },
            { "Alarm.Threshold", 152 }
        };

        /// <summary>
        /// The configuration a clone file saves and restores; the comms ones start with "Comms.".
        /// </summary>
        private static readonly string[] _cloneParameters = { "Comms.UnitId", "Comms.Timeout", "Loop.Setpoint", "Loop.ProportionalBand", "Alarm.Threshold" };

        /// <summary>
        /// Static, so it is shared by every instance. Keys are type, a space and version.
        /// UnLoadOPCServer does not clear it, so a pair stays installed for the life of the
        /// process.
        /// </summary>
        private static readonly HashSet<string> _installedIDMs = new HashSet<string>();
        /// <summary>
        /// Incremented with Interlocked and cut to 16 bits in Transact, so it wraps after 65535.
        /// </summary>
        private static int _transactionId;

        /// <summary>
        /// Only CheckAndPerformIDMinstalltion reads this flag.
        /// </summary>
        private bool _opcServerLoaded;
        /// <summary>
        /// Network name of the loaded device, or null when none is loaded. Every named-parameter
        /// read and write needs it.
        /// </summary>
        private string _loadedDevice;
        /// <summary>
        /// Kept open between TCPSocketTest_Connect and TCPSocketTest_Disconnect. No other call uses
        /// it.
        /// </summary>
        private TcpClient _socketTestConnection;

        /// <summary>
        /// When this has subscribers, Report sends messages to them instead of to LogManager.
        /// </summary>
        public event Action<string> EurombusOPCOnLogUpdateEvent;

        #region Verification of the user's options and settings

        /// <summary>
        /// Checks every condition and reports each failure rather than stopping at the first. The
        /// clone checks apply only when the device supports cloning, and the file must exist only
        /// for CC_NEWCONFIGURATION.
        /// </summary>
        public bool VerifyUpgradeOptionsParameters(string sProgressMessagePrefix, FirmwareUpgradeData firmwareUpgradeData, string upfExtractFilePath, bool bDeviceSupportsCloning)
        {
            bool bValid = true;
            if (string.IsNullOrEmpty(firmwareUpgradeData.DeviceInfo.IP))
            {
                Report(sProgressMessagePrefix + ": The device has no IP address");
                bValid = false;
            }
            if (string.IsNullOrEmpty(upfExtractFilePath) || !Directory.Exists(upfExtractFilePath))
            {
                Report(sProgressMessagePrefix + ": Upgrade file folder not found: " + upfExtractFilePath);
                bValid = false;
            }
            if (bDeviceSupportsCloning)
            {
                if (firmwareUpgradeData.ConfigOptions == ConfigOptions.NotValid)
                {
                    Report(sProgressMessagePrefix + ": No configuration option selected");
                    bValid = false;
                }
                else if (firmwareUpgradeData.ConfigOptions == ConfigOptions.CC_NEWCONFIGURATION && !File.Exists(firmwareUpgradeData.CloneFile))
                {
                    Report(sProgressMessagePrefix + ": New configuration clone file not found: " + firmwareUpgradeData.CloneFile);
                    bValid = false;
                }
            }
            return bValid;
        }

        /// <summary>
        /// Unlike option verification, this stops at the first failing check.
        /// </summary>
        public bool VerifyUserConfigSettings(string sProgressMessagePrefix, FirmwareUpgradeData firmwareUpgradeData, UserConfigSettings userConfigSettings)
        {
            if (userConfigSettings == null)
            {
                Report(sProgressMessagePrefix + ": No user settings");
                return false;
            }
            string cloneFileSavePath = userConfigSettings.CloneFileSavePath;
            if (string.IsNullOrEmpty(cloneFileSavePath))
            {
                Report(sProgressMessagePrefix + ": No folder set for saving clone files");
                return false;
            }
            if (!cloneFileSavePath.EndsWith("/") && !cloneFileSavePath.EndsWith("\\"))
            {
                Report(sProgressMessagePrefix + ": The clone file folder must end with a path separator: " + cloneFileSavePath);
                return false;
            }
            if (!Directory.Exists(cloneFileSavePath))
            {
                Report(sProgressMessagePrefix + ": The clone file folder does not exist: " + cloneFileSavePath);
                return false;
            }
            return true;
        }

        #endregion

        #region OPC server and loaded device

        /// <summary>
        /// Loading only sets the flag that IDM installation checks.
        /// </summary>
        public void LoadEurombusOPCServer()
        {
            _opcServerLoaded = true;
            LogManager.WriteMessage("OPC server loaded");
        }

        /// <summary>
        /// Also forgets the loaded device, so parameter calls fail until LoadtheDevice is called
        /// again.
        /// </summary>
        public void UnLoadOPCServer()
        {
            _loadedDevice = null;
            _opcServerLoaded = false;
            LogManager.WriteMessage("OPC server unloaded");
        }

        /// <summary>
        /// Installs the package's IDM into the OPC server unless that type and version has one.
        /// </summary>
        public bool CheckAndPerformIDMinstalltion(string deviceType, string deviceVersion, string idmName)
        {
            // Locked because the set is static and may be used from several workers at once.
            lock (_installedIDMs)
            {
                // A pair already recorded returns true even when the server is not loaded or
                // idmName is empty.
                if (_installedIDMs.Contains(deviceType + " " + deviceVersion))
                {
                    return true;
                }
                if (!_opcServerLoaded)
                {
                    Report("Unable to install an IDM: the OPC server is not loaded");
                    return false;
                }
                if (string.IsNullOrEmpty(idmName))
                {
                    Report("Unable to install an IDM for " + deviceType + " " + deviceVersion + ": the upgrade file names none");
                    return false;
                }
                // Installation only records the pair; nothing is sent to the device.
                _installedIDMs.Add(deviceType + " " + deviceVersion);
                Report("Installed IDM " + idmName + " for " + deviceType + " " + deviceVersion);
                return true;
            }
        }

        /// <summary>
        /// A device counts as loaded only if its Instrument.Id register can be read now.
        /// </summary>
        public bool LoadtheDevice(string networkName)
        {
            if (!IsAnswering(networkName))
            {
                return false;
            }
            _loadedDevice = networkName;
            LogManager.WriteMessage("Device " + networkName + " loaded into the OPC server");
            return true;
        }

        public void UnLoadThePort()
        {
            _loadedDevice = null;
        }

        public void AutomaticallyUnloadDevice(bool bAfterFailure)
        {
            if (_loadedDevice != null)
            {
                LogManager.WriteMessage("Device " + _loadedDevice + " unloaded from the OPC server" + (bAfterFailure ? " after a failure" : string.Empty));
            }
            _loadedDevice = null;
        }

        public bool IsDeviceLoadedIntoOPC()
        {
            return _loadedDevice != null;
        }

        /// <summary>
        /// True only when a device is loaded and still answers.
        /// </summary>
        public bool ReLoadAddressSpace()
        {
            return _loadedDevice != null && IsAnswering(_loadedDevice);
        }

        /// <summary>
        /// The root the loaded device's parameters are found under: its network name.
        /// </summary>
        public string GetOPCroot()
        {
            // Empty when nothing is loaded. An empty root passed to GetMacAddressOfTheDevice makes
            // Connect return null, and that method then throws.
            return _loadedDevice ?? string.Empty;
        }

        public string GetMacAddressOfTheDevice(string deviceType, string opcRoot)
        {
            ushort[] mac;
            // Reads three registers, each split into two octets with the high byte first. For
            // example, 0x0011, 0x2233 and 0x4455 give "00-11-22-33-44-55".
            if (!ReadRegisters(opcRoot, _parameterAddresses["Comms.MAC"], 3, out mac))
            {
                // Unlike the other methods, this throws IOException instead of returning false.
                throw new IOException("Unable to read the MAC address of " + deviceType + " at " + opcRoot);
            }
            return string.Join("-", mac.SelectMany(word => new[] { word >> 8, word & 0xFF }).Select(octet => octet.ToString("X2")));
        }

        #endregion

        #region Device restarts

        /// <summary>
        /// The OPC server stops talking to a device that is about to restart; here that is waiting,
        /// at most the given time, until the device has stopped answering.
        /// </summary>
        public void DisableCommunicationCommand(int iSeconds)
        {
            // Stops when the device goes silent, the time runs out or no device is loaded. It
            // returns nothing, so callers cannot tell which of these happened.
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (_loadedDevice != null && stopwatch.Elapsed.TotalSeconds < iSeconds && IsAnswering(_loadedDevice))
            {
                Thread.Sleep(_pollMilliseconds);
            }
        }

        public bool WaitUntilDeviceRestartsTalkingOPC(int iSeconds)
        {
            // False when no device is loaded.
            return _loadedDevice != null && WaitUntilDeviceRestartsTalkingMODBUS(_loadedDevice, iSeconds);
        }

        public bool WaitUntilDeviceRestartsTalkingMODBUS(string ipAddress, int iSeconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // An answering device returns true at once. The deadline is checked only after a
            // failed attempt, so the wait can overrun by one attempt of about two seconds.
            while (!IsAnswering(ipAddress))
            {
                if (stopwatch.Elapsed.TotalSeconds >= iSeconds)
                {
                    return false;
                }
                Thread.Sleep(_pollMilliseconds);
            }
            return true;
        }

        /// <summary>
        /// Waits until every configuration parameter of the loaded device can be read.
        /// </summary>
        public bool WaitUntilDeviceSynchronised(int iSeconds)
        {
            Dictionary<string, ushort> values;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // ReadCloneParameters fails if any one of the five clone parameters cannot be read.
            while (!ReadCloneParameters(out values))
            {
                if (stopwatch.Elapsed.TotalSeconds >= iSeconds)
                {
                    return false;
                }
                Thread.Sleep(_pollMilliseconds);
            }
            return true;
        }

        #endregion

        #region Instrument modes

        /// <summary>
        /// Leaves configuration mode, which restarts the device. False when it was not in it.
        /// </summary>
        public bool ExitConfigMode(FirmwareUpgradeData firmwareUpgradeData)
        {
            string mode;
            // Writes nothing and returns false when the mode is not 1. A device already in
            // operator mode therefore also makes ExitConfigModeIfInConfigMode return false.
            if (!ReadValueFromDevice("Instrument.Mode", out mode) || mode != _configurationMode.ToString())
            {
                return false;
            }
            return WriteValueToDevice("Instrument.Mode", _operatorMode.ToString());
        }

        public bool ExitConfigModeIfInConfigMode(FirmwareUpgradeData firmwareUpgradeData, int iRebootSeconds)
        {
            if (!ExitConfigMode(firmwareUpgradeData))
            {
                return false;
            }
            // Waits up to iRebootSeconds for the device to go silent, then up to iRebootSeconds
            // again for it to answer.
            DisableCommunicationCommand(iRebootSeconds);
            return WaitUntilDeviceRestartsTalkingOPC(iRebootSeconds);
        }

        /// <summary>
        /// Enters configuration mode with the user's pass code.
        /// </summary>
        public bool PutTheDeviceIntoConfigMode(FirmwareUpgradeData firmwareUpgradeData)
        {
            ushort passCode;
            // The pass code is written only when it is a number from 0 to 65535, and the result of
            // that write is not checked. Only reading the mode back as 1 confirms entry.
            if (ushort.TryParse(firmwareUpgradeData.PassCode, out passCode))
            {
                WriteValueToDevice("Access.Passcode", passCode.ToString());
            }
            string mode;
            if (!WriteValueToDevice("Instrument.Mode", _configurationMode.ToString()) || !ReadValueFromDevice("Instrument.Mode", out mode) || mode != _configurationMode.ToString())
            {
                Report("Device " + _loadedDevice + " refused configuration mode");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Switches to firmware upgrade mode, which restarts the device.
        /// </summary>
        public bool PutTheDeviceinFirmwareUpgradeMode(FirmwareUpgradeData firmwareUpgradeData, bool bWaitUntilRestarted)
        {
            // When bWaitUntilRestarted is false, this returns right after the write, while the
            // device may still be restarting.
            if (!WriteValueToDevice("Instrument.Mode", _firmwareUpgradeMode.ToString()))
            {
                Report("Device " + _loadedDevice + " refused firmware upgrade mode");
                return false;
            }
            if (bWaitUntilRestarted)
            {
                DisableCommunicationCommand(_restartSeconds);
                return WaitUntilDeviceRestartsTalkingOPC(_restartSeconds);
            }
            return true;
        }

        public bool EnableHTTPServer(FirmwareUpgradeData firmwareUpgradeData, bool bEnable)
        {
            return WriteValueToDevice("Comms.HTTPEnable", bEnable ? "1" : "0");
        }

        #endregion

        #region Parameter access

        public bool ReadValueFromDevice(string parameterName, out string value)
        {
            // value stays empty when no device is loaded, the name is unknown or the read fails.
            value = string.Empty;
            ushort[] registers;
            if (_loadedDevice == null || !_parameterAddresses.ContainsKey(parameterName) || !ReadRegisters(_loadedDevice, _parameterAddresses[parameterName], 1, out registers))
            {
                return false;
            }
            // The register is returned as unsigned decimal text, from 0 to 65535.
            value = registers[0].ToString();
            return true;
        }

        public bool WriteValueToDevice(string parameterName, string value)
        {
            ushort register;
            // The value must parse as a ushort. "-1", "70000" or "abc" return false without
            // contacting the device.
            return _loadedDevice != null && _parameterAddresses.ContainsKey(parameterName) && ushort.TryParse(value, out register)
                && WriteRegister(_loadedDevice, _unitId, _parameterAddresses[parameterName], register);
        }

        /// <summary>
        /// Reads a register straight from the device, without the OPC server.
        /// </summary>
        public bool ReadValueDirectlyFromDevice(string networkName, int iAddress, out long value)
        {
            // -1 marks a failed read, because a register can only hold 0 to 65535.
            value = -1;
            ushort[] registers;
            if (!ReadRegisters(networkName, iAddress, 1, out registers))
            {
                return false;
            }
            value = registers[0];
            return true;
        }

        /// <summary>
        /// Opens a connection to the device and keeps it open until TCPSocketTest_Disconnect.
        /// </summary>
        public bool TCPSocketTest_Connect(string ipAddress, int iAddress)
        {
            // Closes any earlier test connection first. The new connection stays in the field even
            // when the read fails, until TCPSocketTest_Disconnect is called.
            TCPSocketTest_Disconnect();
            try
            {
                _socketTestConnection = Connect(ipAddress);
                ushort[] registers;
                return _socketTestConnection != null && Transact(_socketTestConnection.GetStream(), _unitId, ReadRequest(iAddress, 1), out registers);
            }
            catch (Exception ex)
            {
                // Connect failures that surface as exceptions from the connect wait end up here.
                LogManager.WriteMessage("Socket test to " + ipAddress + " unsuccessful: " + ex.Message);
                return false;
            }
        }

        public void TCPSocketTest_Disconnect()
        {
            if (_socketTestConnection != null)
            {
                _socketTestConnection.Close();
                _socketTestConnection = null;
            }
        }

        #endregion

        #region Clone files

        /// <summary>
        /// Saves the loaded device's configuration to a clone file, one parameter a line.
        /// </summary>
        public bool DoCloneSave(FirmwareUpgradeData firmwareUpgradeData, string cloneFile)
        {
            Dictionary<string, ushort> values;
            // The file is written only if all five clone parameters could be read.
            if (!ReadCloneParameters(out values))
            {
                Report("Unable to read the configuration of " + _loadedDevice);
                return false;
            }
            try
            {
                // The first line starts with ';', so ReadCloneFile skips it. Each further line is
                // Name=value.
                File.WriteAllLines(cloneFile, new[] { "; Clone of " + firmwareUpgradeData.DeviceInfo.Type + " at " + _loadedDevice }
                    .Concat(values.Select(parameter => parameter.Key + "=" + parameter.Value)));
                Report("Configuration of " + _loadedDevice + " saved to " + cloneFile);
                return true;
            }
            catch (Exception ex)
            {
                Report("Unable to write clone file " + cloneFile + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes each parameter of the clone file to the loaded device. A line that names no known
        /// parameter asks for a manual check; a parameter the device refuses means not all items
        /// were restored. True when the file was read and at least one parameter restored.
        /// </summary>
        public bool RestoreCloneFromFileToDevice(string cloneFile, FirmwareUpgradeData firmwareUpgradeData, out bool bUserNeedsToManuallyCheckCloneRestoreReport, out bool bNotAllItemsRestored)
        {
            bUserNeedsToManuallyCheckCloneRestoreReport = false;
            bNotAllItemsRestored = false;
            if (_loadedDevice == null || !File.Exists(cloneFile))
            {
                Report("Unable to restore clone file " + cloneFile);
                return false;
            }

            int iRestored = 0;
            // Lines are handled in file order. An unknown name or a refused write does not stop
            // the rest.
            foreach (KeyValuePair<string, string> parameter in ReadCloneFile(cloneFile))
            {
                if (!_parameterAddresses.ContainsKey(parameter.Key))
                {
                    Report("Clone restore: " + parameter.Key + " is not a parameter of the device");
                    bUserNeedsToManuallyCheckCloneRestoreReport = true;
                }
                else if (WriteValueToDevice(parameter.Key, parameter.Value))
                {
                    iRestored++;
                }
                else
                {
                    Report("Clone restore: the device refused " + parameter.Key + "=" + parameter.Value);
                    bNotAllItemsRestored = true;
                }
            }
            LogManager.WriteMessage("Clone restore of " + cloneFile + " into " + _loadedDevice + ": " + iRestored + " parameters restored");
            // True if at least one write succeeded, even when others were refused. A file that
            // holds only unknown names gives false.
            return iRestored > 0;
        }

        /// <summary>
        /// Writes a copy of the clone file that carries the loaded device's own comms parameters.
        /// </summary>
        public bool ChangeExternalCloneFileCommsParameterToSyncWithDevice(FirmwareUpgradeData firmwareUpgradeData, string originalCloneFile, string newCloneFile)
        {
            Dictionary<string, ushort> deviceValues;
            if (!ReadCloneParameters(out deviceValues))
            {
                Report("Unable to read the comms parameters of " + _loadedDevice);
                return false;
            }
            try
            {
                // Only the device's parameters whose names start with "Comms." are carried into
                // the new file.
                List<string> deviceCommsLines = deviceValues.Where(parameter => parameter.Key.StartsWith("Comms.")).Select(parameter => parameter.Key + "=" + parameter.Value).ToList();
                // Drops every original line whose trimmed text before '=' names one of those comms
                // parameters, then appends the device's lines. For example, "Comms.UnitId=7" with
                // device value 1 becomes "Comms.UnitId=1" at the end. Comment lines and other
                // lines are kept.
                List<string> lines = File.ReadAllLines(originalCloneFile)
                    .Where(line => !deviceCommsLines.Any(commsLine => commsLine.Split('=')[0] == line.Split('=')[0].Trim()))
                    .Concat(deviceCommsLines)
                    .ToList();
                File.WriteAllLines(newCloneFile, lines);
                return true;
            }
            catch (Exception ex)
            {
                Report("Unable to write clone file " + newCloneFile + ": " + ex.Message);
                return false;
            }
        }

        public void DeleteCloneFile(string cloneFile)
        {
            // A file that does not exist is ignored.
            if (File.Exists(cloneFile))
            {
                File.Delete(cloneFile);
            }
        }

        #endregion

        /// <summary>
        /// Stands for the maker's password tool, which cannot be had: sets the password on the
        /// device named by "/ipaddress ADDRESS" in the arguments.
        /// </summary>
        public bool LaunchiDevPWSetup(string arguments, int slaveId, string password)
        {
            Match address = Regex.Match(arguments ?? string.Empty, @"/ipaddress\s+(\S+)");
            ushort passwordValue;
            long passwordSet;
            if (!address.Success || !ushort.TryParse(password, out passwordValue))
            {
                Report("Password setup: no address or a password that is not a number");
                return false;
            }
            string ipAddress = address.Groups[1].Value;
            // Writes with the caller's slave id, then reads Comms.PasswordSet over a new
            // connection. Only a value of 1 counts as success.
            if (!WriteRegister(ipAddress, (byte)slaveId, _parameterAddresses["Comms.Password"], passwordValue)
                || !ReadValueDirectlyFromDevice(ipAddress, _parameterAddresses["Comms.PasswordSet"], out passwordSet) || passwordSet != 1)
            {
                Report("Password setup of " + ipAddress + " unsuccessful");
                return false;
            }
            return true;
        }

        private void Report(string message)
        {
            // The handler is copied first, so an unsubscribe between the check and the call cannot
            // leave it null.
            Action<string> handler = EurombusOPCOnLogUpdateEvent;
            if (handler != null)
            {
                handler(message);
            }
            else
            {
                LogManager.WriteMessage(message);
            }
        }

        private bool IsAnswering(string networkName)
        {
            long instrumentId;
            // Each check opens its own connection, so one failing attempt can take up to the
            // connect timeout.
            return ReadValueDirectlyFromDevice(networkName, _parameterAddresses["Instrument.Id"], out instrumentId);
        }

        private bool ReadCloneParameters(out Dictionary<string, ushort> values)
        {
            values = new Dictionary<string, ushort>();
            foreach (string parameterName in _cloneParameters)
            {
                string value;
                if (!ReadValueFromDevice(parameterName, out value))
                {
                    return false;
                }
                // Parse always succeeds here, because the text came from a ushort.
                values[parameterName] = ushort.Parse(value);
            }
            return true;
        }

        private static IEnumerable<KeyValuePair<string, string>> ReadCloneFile(string cloneFile)
        {
            foreach (string line in File.ReadAllLines(cloneFile))
            {
                string trimmed = line.Trim();
                // Blank lines and ';' lines are skipped. A line without '=' yields the whole line
                // as the name with an empty value. Restore then reports it as unknown, or as
                // refused because an empty value does not parse.
                if (trimmed.Length > 0 && !trimmed.StartsWith(";"))
                {
                    int separator = trimmed.IndexOf('=');
                    yield return separator < 0 ? new KeyValuePair<string, string>(trimmed, string.Empty)
                        : new KeyValuePair<string, string>(trimmed.Substring(0, separator).Trim(), trimmed.Substring(separator + 1).Trim());
                }
            }
        }

        #region Modbus TCP

        private static bool ReadRegisters(string networkName, int iAddress, int iCount, out ushort[] values)
        {
            values = null;
            try
            {
                // Every exception from connecting or transacting, including timeouts, becomes
                // false.
                using (TcpClient connection = Connect(networkName))
                {
                    return connection != null && Transact(connection.GetStream(), _unitId, ReadRequest(iAddress, iCount), out values);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool WriteRegister(string networkName, byte unitId, int iAddress, ushort value)
        {
            try
            {
                using (TcpClient connection = Connect(networkName))
                {
                    // A write frame holds the function code, the address and the value, high bytes
                    // first. For example, address 130 with value 2 gives 06 00 82 00 02.
                    byte[] request = { _writeSingleRegister, (byte)(iAddress >> 8), (byte)iAddress, (byte)(value >> 8), (byte)value };
                    ushort[] echo;
                    // The echoed answer is not compared with the request. Transact checks only the
                    // transaction id and the function code.
                    return connection != null && Transact(connection.GetStream(), unitId, request, out echo);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static TcpClient Connect(string networkName)
        {
            // An empty name or "." gives null, and callers treat that as failure.
            if (string.IsNullOrEmpty(networkName) || networkName == ".")
            {
                return null;
            }
            TcpClient connection = new TcpClient();
            // The connect is waited for at most two seconds. A connect that faults throws from
            // Wait, and the callers catch that.
            if (!connection.ConnectAsync(networkName, _modbusPort).Wait(_timeoutMilliseconds) || !connection.Connected)
            {
                connection.Close();
                return null;
            }
            // These timeouts make a silent device raise an IOException rather than block forever.
            connection.ReceiveTimeout = _timeoutMilliseconds;
            connection.SendTimeout = _timeoutMilliseconds;
            return connection;
        }

        private static byte[] ReadRequest(int iAddress, int iCount)
        {
            // For example, address 122 with count 1 gives 03 00 7A 00 01.
            return new byte[] { _readHoldingRegisters, (byte)(iAddress >> 8), (byte)iAddress, (byte)(iCount >> 8), (byte)iCount };
        }

        /// <summary>
        /// Sends one request and reads its answer. False on a Modbus exception answer; the
        /// registers of a read answer are returned.
        /// </summary>
        private static bool Transact(NetworkStream stream, byte unitId, byte[] pdu, out ushort[] registers)
        {
            registers = null;
            // Bytes 2 and 3 (the protocol id) stay 0. The length in bytes 4 and 5 counts the unit
            // byte plus the request. A five-byte read request gives length 6 and a 12-byte frame.
            ushort transactionId = (ushort)Interlocked.Increment(ref _transactionId);
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(transactionId >> 8);
            frame[1] = (byte)transactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = unitId;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            stream.Write(frame, 0, frame.Length);

            byte[] header = ReadExactly(stream, 7);
            // Only the echoed transaction id is checked; the protocol and unit id of the answer
            // are not.
            if (header == null || header[0] != frame[0] || header[1] != frame[1])
            {
                return false;
            }
            // The header's length minus the unit byte gives the size of the answer after the
            // header.
            byte[] answer = ReadExactly(stream, ((header[4] << 8) | header[5]) - 1);
            // A Modbus exception answer sets the high bit of the function code, for example 0x83.
            // That no longer matches the request's code, so it returns false.
            if (answer == null || answer[0] != pdu[0])
            {
                return false;
            }
            if (pdu[0] == _readHoldingRegisters)
            {
                // answer[1] is the byte count, and each register is two bytes with the high byte
                // first.
                registers = new ushort[answer[1] / 2];
                for (int i = 0; i < registers.Length; i++)
                {
                    registers[i] = (ushort)((answer[2 + 2 * i] << 8) | answer[3 + 2 * i]);
                }
            }
            return true;
        }

        private static byte[] ReadExactly(NetworkStream stream, int iLength)
        {
            byte[] buffer = new byte[iLength];
            int iRead = 0;
            while (iRead < iLength)
            {
                // Read returns 0 when the peer closes the connection, which gives null. A receive
                // timeout throws instead and is caught by the caller.
                int iCount = stream.Read(buffer, iRead, iLength - iRead);
                if (iCount == 0)
                {
                    return null;
                }
                iRead += iCount;
            }
            return buffer;
        }

        #endregion
    }
}
