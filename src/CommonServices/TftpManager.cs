/*
 * Sends one image file to a device as a TFTP write request over UDP, asking for a chosen block
 * size and retrying the whole transfer up to three times. DoTFTPUpgrade reads the file, optionally
 * halves the block size before each retry and calls SendImage. SendImage takes the block size from
 * the server's first reply, then sends numbered data blocks one at a time, each waiting for its
 * matching acknowledgement. Exchange handles the resends of each packet and fixes the server's
 * transfer port from its first reply. The small helpers read and write the big-endian opcodes and
 * zero-ended texts of the packets.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evritor.UpgradeUtility;

namespace Evritor.CommonServices
{
    /// <summary>
    /// TFTP client (RFC 1350 write request with the RFC 2348 blksize option) that sends an image
    /// to the device on UDP port 69. The remote file name is the upgrade type.
    /// </summary>
    public class TftpManager
    {
        private const int _tftpPort = 69;
        /// <summary>
        /// Counts whole-transfer attempts in DoTFTPUpgrade, while _resends counts sends of a single
        /// packet inside Exchange.
        /// </summary>
        private const int _attempts = 3;
        private const int _resends = 5;
        /// <summary>
        /// Floor for the halved block size.
        /// </summary>
        private const int _smallestBlockSize = 8;
        private const int _replyTimeoutMilliseconds = 2000;

        private const ushort _opWriteRequest = 2;
        private const ushort _opData = 3;
        private const ushort _opAck = 4;
        private const ushort _opError = 5;
        private const ushort _opOptionAck = 6;

        public string GetDescriptiveStringOfUpgradeType(string upgradeType)
        {
            if (upgradeType == "firmware")
            {
                return "Firmware";
            }
            if (upgradeType == "device")
            {
                return "Device";
            }
            // Any other type is returned unchanged.
            return upgradeType;
        }

        public bool DoTFTPUpgrade(string upfExtractPath, string upgradeType, string ipAddress, string fileName, EurombusOPCService eurombusOPCService, FirmwareUpgradeData item, int blockSize, bool reduceBlockSizeOnRetry)
        {
            byte[] image;
            try
            {
                image = File.ReadAllBytes(Path.Combine(upfExtractPath, fileName));
            }
            catch (Exception ex)
            {
                LogManager.WriteMessage("TFTP: unable to read " + fileName + ": " + ex.Message);
                return false;
            }

            for (int attempt = 0; attempt < _attempts; attempt++)
            {
                if (attempt > 0 && reduceBlockSizeOnRetry)
                {
                    // Halving happens only before the second and third attempts. A request of 1468
                    // gives 1468, 734 and 367, and the floor stops the value from reaching zero:
                    // 10 gives 10, 8, 8. This only changes what is asked for, because SendImage
                    // uses whatever size the server grants.
                    blockSize = Math.Max(_smallestBlockSize, blockSize / 2);
                }

                string DebugMessage = "TFTP: sending " + fileName + " (" + image.Length + " bytes) to " + ipAddress + " as " + upgradeType + " with block size " + blockSize;
                LogManager.WriteMessage(DebugMessage);
                try
                {
                    // A refusal (a reason is returned) and a socket or parse exception both lead
                    // to the next attempt.
                    string error = SendImage(ipAddress, upgradeType, image, blockSize);
                    if (error == null)
                    {
                        LogManager.WriteMessage("TFTP: " + fileName + " sent to " + ipAddress);
                        return true;
                    }
                    LogManager.WriteMessage("TFTP: " + ipAddress + " refused " + fileName + ": " + error);
                }
                catch (Exception ex)
                {
                    LogManager.WriteMessage("TFTP: sending " + fileName + " to " + ipAddress + " unsuccessful: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the whole image was acknowledged, else the reason.
        /// </summary>
        private static string SendImage(string ipAddress, string remoteName, byte[] image, int blockSize)
        {
            // Port 0 binds any free local port. The server treats that port as this transfer's
            // client, so the same socket serves the whole transfer.
            using (UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // Receive throws SocketException after two seconds without a packet, and Exchange
                // treats that as a time-out.
                udpClient.Client.ReceiveTimeout = _replyTimeoutMilliseconds;
                IPEndPoint server = new IPEndPoint(IPAddress.Parse(ipAddress), _tftpPort);

                // The request is opcode 2, then the remote name, the mode "octet", the option name
                // "blksize" and its value, with each text followed by a zero byte.
                MemoryStream request = new MemoryStream();
                WriteOpcode(request, _opWriteRequest);
                WriteText(request, remoteName);
                WriteText(request, "octet");
                WriteText(request, "blksize");
                WriteText(request, blockSize.ToString());

                IPEndPoint transfer = null;
                byte[] reply = Exchange(udpClient, request.ToArray(), server, ref transfer);
                if (reply == null)
                {
                    return "no answer to the write request";
                }

                // An option acknowledgement carries the block size the server accepted. A plain
                // ACK of block 0 means the server ignored the options, so the standard 512
                // applies. Anything else, such as an error packet, ends the transfer.
                ushort opcode = ReadUShort(reply, 0);
                if (opcode == _opOptionAck)
                {
                    blockSize = ReadOptionAckBlockSize(reply, blockSize);
                }
                else if (opcode == _opAck && ReadUShort(reply, 2) == 0)
                {
                    blockSize = 512;
                }
                else
                {
                    return ErrorText(reply);
                }

                ushort block = 0;
                int offset = 0;
                bool lastBlockSent = false;
                while (!lastBlockSent)
                {
                    block++;
                    // The last block is shorter than blockSize. When the image length is an exact
                    // multiple of it, for example 1024 bytes at 512, a third block of zero bytes
                    // is sent so the server sees the end. An empty image sends one empty block.
                    int length = Math.Min(blockSize, image.Length - offset);
                    byte[] data = new byte[4 + length];
                    // Opcode 3 fits in the second byte, so the first byte stays zero. The block
                    // number is stored big-endian in bytes 2 and 3.
                    data[1] = (byte)_opData;
                    data[2] = (byte)(block >> 8);
                    data[3] = (byte)block;
                    Array.Copy(image, offset, data, 4, length);

                    reply = Exchange(udpClient, data, server, ref transfer);
                    if (reply == null)
                    {
                        return "no acknowledgement of block " + block;
                    }
                    // Any reply other than the ACK for this exact block ends the transfer,
                    // including an ACK for an earlier block.
                    if (ReadUShort(reply, 0) != _opAck || ReadUShort(reply, 2) != block)
                    {
                        return ErrorText(reply);
                    }
                    offset += length;
                    lastBlockSent = length < blockSize;
                }
                return null;
            }
        }

        /// <summary>
        /// Sends a packet and waits for the reply from the transfer's port, resending on a time-out.
        /// The first reply fixes the transfer's port.
        /// </summary>
        private static byte[] Exchange(UdpClient udpClient, byte[] packet, IPEndPoint server, ref IPEndPoint transfer)
        {
            // Each send is followed by waits of up to two seconds. After five sends with no usable
            // reply, the method returns null.
            for (int send = 0; send < _resends; send++)
            {
                // Until the first reply arrives, packets go to port 69. Later packets go to the
                // port the server answered from, because TFTP moves each transfer to its own port.
                udpClient.Send(packet, packet.Length, transfer ?? server);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply = udpClient.Receive(ref from);
                        // The code drops packets from another address, packets shorter than an
                        // opcode and block number, and, once a port is fixed, packets from any
                        // other port. It then waits again without resending.
                        if (!from.Address.Equals(server.Address) || reply.Length < 4 || (transfer != null && from.Port != transfer.Port))
                        {
                            continue;
                        }
                        transfer = transfer ?? from;
                        return reply;
                    }
                }
                catch (SocketException)
                {
                }
            }
            return null;
        }

        private static int ReadOptionAckBlockSize(byte[] reply, int requested)
        {
            // After the opcode, the option acknowledgement holds name and value pairs separated by
            // zero bytes, and names are matched without regard to case. If no readable blksize is
            // found, the requested size stands.
            string[] fields = Encoding.ASCII.GetString(reply, 2, reply.Length - 2).Split('\0');
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                int value;
                if (fields[i].ToLowerInvariant() == "blksize" && int.TryParse(fields[i + 1], out value))
                {
                    return value;
                }
            }
            return requested;
        }

        private static string ErrorText(byte[] reply)
        {
            if (ReadUShort(reply, 0) == _opError)
            {
                // An error packet holds a code in bytes 2 and 3, followed by a zero-ended message.
                return "error " + ReadUShort(reply, 2) + " " + Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0');
            }
            return "unexpected packet " + ReadUShort(reply, 0);
        }

        private static ushort ReadUShort(byte[] buffer, int offset)
        {
            // Reads a big-endian 16-bit number: the bytes 0x00 and 0x06 give 6.
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        private static void WriteOpcode(MemoryStream stream, ushort opcode)
        {
            stream.WriteByte((byte)(opcode >> 8));
            stream.WriteByte((byte)opcode);
        }

        private static void WriteText(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(0);
        }
    }
}
