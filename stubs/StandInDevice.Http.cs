// Stand-in device, HTTP part: GET /status, POST /reset and POST /boot (firmware upgrade mode only),
// served while HTTP is enabled or the device is in firmware upgrade mode.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public partial class StandInDevice
    {
        private void StartHttp()
        {
            Serve(Listen(SocketType.Stream, ProtocolType.Tcp, 80), connection =>
            {
                lock (_state)
                {
                    if (Silent || !HttpOn)
                    {
                        return;
                    }
                }

                List<byte> head = new List<byte>();
                byte[] one = new byte[1];
                while (!EndsWith(head, "\r\n\r\n") && Receive(connection, one))
                {
                    head.Add(one[0]);
                }
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] requestLine = lines[0].Split(' ');
                int contentLength = 0;
                foreach (string line in lines)
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        contentLength = int.Parse(line.Substring(15).Trim());
                    }
                    else if (line.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
                    {
                        connection.Send(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }
                }
                byte[] body = new byte[contentLength];
                if (requestLine.Length < 2 || !Receive(connection, body))
                {
                    return;
                }

                lock (_state)
                {
                    string request = requestLine[0] + " " + requestLine[1];
                    if (request == "GET /status")
                    {
                        Respond(connection, "200 OK", StatusJson());
                    }
                    else if (request == "POST /reset")
                    {
                        Restart();
                        Respond(connection, "200 OK", "{}");
                    }
                    else if (request == "POST /boot" && _registers[Mode] == FirmwareUpgradeMode)
                    {
                        TakeImage("boot", body);
                        Respond(connection, "200 OK", "{}");
                    }
                    else
                    {
                        Respond(connection, "403 Forbidden", "{}");
                    }
                }
            });
        }

        private string StatusJson()
        {
            string[] modes = { "operator", "configuration", "firmware upgrade" };
            return "{\"mode\":\"" + modes[_registers[Mode]] + "\","
                + "\"version\":{\"firmware\":\"" + FirmwareVersion + "\",\"device\":\"" + (_registers[Mode] == FirmwareUpgradeMode ? "FW_UPGRADE" : DeviceVersion) + "\",\"boot\":\"" + BootVersion + "\"},"
                + "\"status\":{\"firmware\":\"good\",\"device\":\"" + (_devicePartBad ? "bad" : "good") + "\",\"boot\":\"good\"}}";
        }

        private static void Respond(Socket connection, string status, string body)
        {
            connection.Send(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body));
        }

        private static bool EndsWith(List<byte> bytes, string text)
        {
            return bytes.Count >= text.Length && Encoding.ASCII.GetString(bytes.GetRange(bytes.Count - text.Length, text.Length).ToArray()) == text;
        }
    }
}
