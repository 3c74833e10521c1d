/*
 * Queries a device over plain HTTP for its JSON status, judges its mode and the health of its
 * parts from that status, and posts reset and boot-image requests to it. Every request goes
 * through SendRequest, which opens a fresh connection without a proxy, waits up to five seconds
 * and either returns the response text or throws. The public methods turn those exceptions into a
 * log line and a null or false result. The status checks share one rule: a caller may pass a
 * status it already holds, and only a null one triggers a new query with retries.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;

namespace Evritor.CommonServices
{
    /// <summary>
    /// HTTP to the device on port 80: status, reset and boot image upload.
    /// </summary>
    public class HttpManager
    {
        /// <summary>
        /// Applied both to getting the response and to each read or write on the request and
        /// response streams.
        /// </summary>
        private const int _requestTimeoutMilliseconds = 5000;
        private const int _retryPauseMilliseconds = 1000;

        /// <summary>
        /// Returns null when the device does not answer at all.
        /// </summary>
        public DeviceStatus GetDeviceStatusWithAutoRetries(string ipAddress, int retries)
        {
            // With retries at zero or below, no request is made and null is returned.
            for (int attempt = 0; attempt < retries; attempt++)
            {
                // The pause comes before every attempt but the first. With retries 3 and a silent
                // device, the call can take up to 3 × 5 s of time-outs plus 2 × 1 s of pauses.
                if (attempt > 0)
                {
                    Thread.Sleep(_retryPauseMilliseconds);
                }

                string body;
                try
                {
                    body = SendRequest(ipAddress, "GET", "/status", null);
                }
                catch (Exception ex)
                {
                    LogManager.WriteMessage("No HTTP status from " + ipAddress + ": " + ex.Message);
                    // Only a request that fails moves on to the next attempt.
                    continue;
                }

                try
                {
                    DeviceStatus deviceStatus = JsonConvert.DeserializeObject<DeviceStatus>(body);
                    // A status counts as readable only when its mode, version and status parts are
                    // all present. A body that parses but lacks one, or does not parse at all,
                    // ends the loop at once without retrying, because the device did answer.
                    if (deviceStatus != null && deviceStatus.mode != null && deviceStatus.version != null && deviceStatus.status != null)
                    {
                        return deviceStatus;
                    }
                }
                catch (JsonException)
                {
                }
                LogManager.WriteMessage("Unreadable HTTP status from " + ipAddress + ": " + body);
                // The flag separates "answered with unreadable data" from the null of "never
                // answered". IsHTTPDeviceStatusValid and IsHTTPDeviceStatusReturningInvalidData
                // each test one of the two cases.
                return new DeviceStatus { ReturnedInvalidData = true };
            }
            return null;
        }

        public bool IsHTTPDeviceStatusValid(DeviceStatus deviceStatus)
        {
            return deviceStatus != null && !deviceStatus.ReturnedInvalidData;
        }

        public bool IsHTTPDeviceStatusReturningInvalidData(DeviceStatus deviceStatus)
        {
            return deviceStatus != null && deviceStatus.ReturnedInvalidData;
        }

        public bool IsDeviceInFUPMode(DeviceStatus deviceStatus, string ipAddress, int retries)
        {
            return IsDeviceInMode(deviceStatus, ipAddress, retries, "firmware upgrade");
        }

        public bool IsDeviceInBootUpgradeMode(DeviceStatus deviceStatus, string ipAddress, int retries)
        {
            return IsDeviceInMode(deviceStatus, ipAddress, retries, "boot upgrade");
        }

        public bool IsDeviceInConfigMode(DeviceStatus deviceStatus, string ipAddress, int retries)
        {
            return IsDeviceInMode(deviceStatus, ipAddress, retries, "configuration");
        }

        public bool IsDeviceInOperatorMode(DeviceStatus deviceStatus, string ipAddress, int retries)
        {
            return IsDeviceInMode(deviceStatus, ipAddress, retries, "operator");
        }

        /// <summary>
        /// Whether the given part ("firmware", "device" or "boot") reports its status as bad.
        /// </summary>
        public bool IsTheFirmwareBad(DeviceStatus deviceStatus, string part, string ipAddress)
        {
            // An unreachable or unreadable device gives false here, so false does not prove that
            // the part is good.
            deviceStatus = deviceStatus ?? GetDeviceStatusWithAutoRetries(ipAddress, 3);
            if (!IsHTTPDeviceStatusValid(deviceStatus))
            {
                return false;
            }
            // Any part name other than "device" or "boot" reads the firmware status.
            string partStatus = part == "device" ? deviceStatus.status.device : part == "boot" ? deviceStatus.status.boot : deviceStatus.status.firmware;
            return partStatus == "bad";
        }

        public bool ResetInstrument(string ipAddress)
        {
            try
            {
                // An empty array, unlike null, makes SendRequest set a zero content length and
                // write an empty body. The reply text is ignored.
                SendRequest(ipAddress, "POST", "/reset", new byte[0]);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("HTTP reset of " + ipAddress + " unsuccessful: " + ex.Message);
                return false;
            }
        }

        public bool UploadBootFileToDevice(string ipAddress, string bootFilePath)
        {
            try
            {
                // A boot file that cannot be read throws inside the try block, so it is logged and
                // reported as false, the same as a network error.
                SendRequest(ipAddress, "POST", "/boot", File.ReadAllBytes(bootFilePath));
                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("HTTP boot upload to " + ipAddress + " unsuccessful: " + ex.Message);
                return false;
            }
        }

        private bool IsDeviceInMode(DeviceStatus deviceStatus, string ipAddress, int retries, string mode)
        {
            // A status the caller already holds is reused, and only null queries the device. A
            // status flagged as invalid data is never in any mode. The mode text must match
            // exactly, including case.
            deviceStatus = deviceStatus ?? GetDeviceStatusWithAutoRetries(ipAddress, retries);
            return IsHTTPDeviceStatusValid(deviceStatus) && deviceStatus.mode == mode;
        }

        private static string SendRequest(string ipAddress, string method, string path, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + ipAddress + path);
            request.Method = method;
            // A null proxy sends the request straight to the device address instead of through any
            // system proxy.
            request.Proxy = null;
            request.KeepAlive = false;
            request.Timeout = _requestTimeoutMilliseconds;
            request.ReadWriteTimeout = _requestTimeoutMilliseconds;
            if (body != null)
            {
                request.ContentType = "application/octet-stream";
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }
            // GetResponse throws a WebException for error status codes as well as for time-outs,
            // so callers see every failure as an exception.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
