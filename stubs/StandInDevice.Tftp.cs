// Stand-in device, TFTP part: takes a write request named "firmware" while HTTP is on, and one
// named "device" in firmware upgrade mode only; honours the blksize option.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public partial class StandInDevice
    {
        private void StartTftp()
        {
            Socket server = Listen(SocketType.Dgram, ProtocolType.Udp, 69);
            new Thread(() =>
            {
                byte[] buffer = new byte[1024];
                while (!_disposed)
                {
                    EndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    int length;
                    try
                    {
                        length = server.ReceiveFrom(buffer, ref client);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    if (length < 4 || buffer[1] != 2)
                    {
                        continue;
                    }
                    string[] fields = Encoding.ASCII.GetString(buffer, 2, length - 2).Split('\0');
                    string part = fields[0];
                    int blockSize = 512;
                    for (int i = 2; i + 1 < fields.Length; i += 2)
                    {
                        if (fields[i].ToLowerInvariant() == "blksize")
                        {
                            blockSize = int.Parse(fields[i + 1]);
                        }
                    }
                    IPEndPoint requester = (IPEndPoint)client;
                    new Thread(() => Receive(part, blockSize, fields.Length > 3, requester)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Receive(string part, int blockSize, bool optionRequested, IPEndPoint client)
        {
            using (Socket transfer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                transfer.Bind(new IPEndPoint(Address, 0));
                transfer.ReceiveTimeout = 5000;
                lock (_state)
                {
                    if (Silent)
                    {
                        return;
                    }
                    bool accepted = part == "firmware" ? HttpOn : part == "device" && _registers[Mode] == FirmwareUpgradeMode;
                    if (!accepted)
                    {
                        transfer.SendTo(Packet(5, 2, Encoding.ASCII.GetBytes("not accepted in this mode\0")), client);
                        return;
                    }
                }

                transfer.SendTo(optionRequested ? Packet(6, null, Encoding.ASCII.GetBytes("blksize\0" + blockSize + "\0")) : Packet(4, 0, null), client);
                MemoryStream image = new MemoryStream();
                byte[] buffer = new byte[blockSize + 4];
                ushort expected = 1;
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = transfer.ReceiveFrom(buffer, ref from);
                    ushort block = (ushort)((buffer[2] << 8) | buffer[3]);
                    if (length < 4 || buffer[1] != 3)
                    {
                        return;
                    }
                    if (block == expected)
                    {
                        image.Write(buffer, 4, length - 4);
                        expected++;
                    }
                    transfer.SendTo(Packet(4, block, null), client);
                    if (block == expected - 1 && length - 4 < blockSize)
                    {
                        break;
                    }
                }
                lock (_state)
                {
                    TakeImage(part, image.ToArray());
                }
            }
        }

        private static byte[] Packet(byte opcode, ushort? number, byte[] rest)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte(0);
            packet.WriteByte(opcode);
            if (number.HasValue)
            {
                packet.WriteByte((byte)(number.Value >> 8));
                packet.WriteByte((byte)number.Value);
            }
            if (rest != null)
            {
                packet.Write(rest, 0, rest.Length);
            }
            return packet.ToArray();
        }
    }
}
