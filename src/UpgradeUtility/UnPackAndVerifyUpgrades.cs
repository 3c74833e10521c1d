/*
 * Reads the ini file of an unpacked upgrade package into an IniFileAvailableUpgradeData. It then
 * checks the image files the ini names: that each exists and is not empty, and that their SHA-256
 * matches the ini's signature. Version texts are normalised to major.minor with a two-digit minor,
 * both when the ini is read and for callers that compare versions. VerifySignature reads the files
 * without checking that they exist, so running VerifyUnPackedFiles first keeps it from throwing on
 * a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Evritor.CommonServices;

namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// Reads a UPF package as the host hands it over: an extract folder holding one ini file and
    /// the image files it names.
    /// </summary>
    public class UnPackAndVerifyUpgrades
    {
        /// <summary>
        /// Returns null when the folder does not hold exactly one readable ini file.
        /// </summary>
        public IniFileAvailableUpgradeData ExtractIniFileUpgradeData(string upfExtractPath)
        {
            if (string.IsNullOrEmpty(upfExtractPath) || !Directory.Exists(upfExtractPath))
            {
                LogManager.WriteMessage("UPF extract folder not found: " + upfExtractPath);
                return null;
            }

            // Only the folder itself is searched, not its subfolders. Finding zero ini files or
            // several both give null.
            string[] iniFiles = Directory.GetFiles(upfExtractPath, "*.ini");
            if (iniFiles.Length != 1)
            {
                LogManager.WriteMessage("UPF extract folder " + upfExtractPath + " holds " + iniFiles.Length + " ini files instead of one");
                return null;
            }

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(iniFiles[0]))
            {
                int separator = line.IndexOf('=');
                // The parser skips lines with no '=', lines where '=' comes first, and lines
                // starting with ';', so section headers and comments drop out. Keys match without
                // regard to case, and a repeated key keeps its last value.
                if (separator > 0 && !line.TrimStart().StartsWith(";"))
                {
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            // Missing keys become empty strings. Versions that hold no major.minor also become
            // empty, which callers treat as unknown.
            IniFileAvailableUpgradeData iniFileData = new IniFileAvailableUpgradeData
            {
                DeviceType = Value(values, "DeviceType"),
                AvailableVersion = GetFormattedMajorMinorVersion(Value(values, "AvailableVersion")),
                DeviceVersion = GetFormattedMajorMinorVersion(Value(values, "DeviceVersion")),
                IDMname = Value(values, "IDMname"),
                FirmwareFile = Value(values, "FirmwareFile"),
                DeviceFile = Value(values, "DeviceFile"),
                Signature = Value(values, "Signature")
            };
            // DeviceType is the only key whose absence rejects the file.
            if (iniFileData.DeviceType == string.Empty)
            {
                LogManager.WriteMessage("UPF ini file " + iniFiles[0] + " names no DeviceType");
                return null;
            }
            return iniFileData;
        }

        /// <summary>
        /// Checks that the image files the ini names are there and not empty.
        /// </summary>
        public bool VerifyUnPackedFiles(string upfExtractPath, IniFileAvailableUpgradeData iniFileData)
        {
            List<string> imageFiles = ImageFiles(iniFileData);
            // An ini that names neither image fails here, since there would be nothing to send.
            if (imageFiles.Count == 0)
            {
                LogManager.WriteMessage("UPF ini file names no image files");
                return false;
            }
            foreach (string imageFile in imageFiles)
            {
                FileInfo fileInfo = new FileInfo(Path.Combine(upfExtractPath, imageFile));
                // Only existence and a non-zero length are checked here; VerifySignature checks
                // the content.
                if (!fileInfo.Exists || fileInfo.Length == 0)
                {
                    LogManager.WriteMessage("UPF image file missing or empty: " + fileInfo.FullName);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The ini's signature must be the SHA-256 of the image files, firmware then device.
        /// </summary>
        public bool VerifySignature(string upfExtractPath, IniFileAvailableUpgradeData iniFileData)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (MemoryStream images = new MemoryStream())
            {
                // Firmware bytes are hashed before device bytes, so swapping the two files changes
                // the hash.
                foreach (string imageFile in ImageFiles(iniFileData))
                {
                    byte[] bytes = File.ReadAllBytes(Path.Combine(upfExtractPath, imageFile));
                    images.Write(bytes, 0, bytes.Length);
                }
                // The hash becomes upper-case hex without dashes. The comparison ignores case, so
                // the ini may hold either case.
                string signature = BitConverter.ToString(sha256.ComputeHash(images.ToArray())).Replace("-", string.Empty);
                if (!string.Equals(signature, iniFileData.Signature, StringComparison.OrdinalIgnoreCase))
                {
                    LogManager.WriteMessage("UPF signature does not match its image files");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// "2.1.0017" and "V2.01" give "2.01"; what holds no version gives "".
        /// </summary>
        public string GetFormattedMajorMinorVersion(string version)
        {
            // The first digits-dot-digits pair wins. "2.1.0017" matches "2.1", and a leading
            // letter, as in "V2.01", is skipped.
            Match match = Regex.Match(version ?? string.Empty, @"(\d+)\.(\d+)");
            if (!match.Success)
            {
                return string.Empty;
            }
            // The minor is padded to two digits, so "2.1" and "2.01" both become "2.01". Leading
            // zeros of the major are dropped, and a minor of 100 or more stays as it is, as in
            // "2.100".
            return int.Parse(match.Groups[1].Value) + "." + int.Parse(match.Groups[2].Value).ToString("00");
        }

        private static List<string> ImageFiles(IniFileAvailableUpgradeData iniFileData)
        {
            List<string> imageFiles = new List<string>();
            if (iniFileData.FirmwareFile != string.Empty)
            {
                imageFiles.Add(iniFileData.FirmwareFile);
            }
            if (iniFileData.DeviceFile != string.Empty)
            {
                imageFiles.Add(iniFileData.DeviceFile);
            }
            return imageFiles;
        }

        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
