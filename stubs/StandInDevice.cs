// Stand-in for a networked controller, the device the upgrade runs against. One object serves one
// loopback address: Modbus TCP on 502 (its parameters as holding registers), HTTP on 80 (status,
// reset, boot image) and TFTP on 69 (firmware and device images). A restart leaves it silent for
// about a second.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public partial class StandInDevice : IDisposable
    {
        public const ushort OperatorMode = 0;
        public const ushort ConfigurationMode = 1;
        public const ushort FirmwareUpgradeMode = 2;
        public const ushort StartPassword = 1234;
        public const ushort QuickStart = 3;

        private const int InstrumentId = 121, InstrumentVersion = 122, PasswordSet = 128, Password = 129, Mode = 130,
            AccessPasscode = 131, AccessGoto = 132, QcodeFinish = 133, HttpEnable = 134, Mac = 135;

        /// <summary>
        /// The configuration parameters, comms ones first, with their defaults.
        /// </summary>
        private static readonly Dictionary<int, Tuple<string, ushort>> _configuration = new Dictionary<int, Tuple<string, ushort>>
        {
            { 140, Tuple.Create("Comms.UnitId", (ushort)1) },
            { 141, Tuple.Create("Comms.Timeout", (ushort)10) },
            { 150, Tuple.Create("Loop.Setpoint", (ushort)0) },
            { 151, Tuple.Create("Loop.ProportionalBand", (ushort)10) },
            { 152, Tuple.Create("Alarm.Threshold", (ushort)100) }
        };

        private readonly object _state = new object();
        private readonly Dictionary<int, ushort> _registers = new Dictionary<int, ushort>();
        private readonly List<Socket> _sockets = new List<Socket>();
        private ushort _password = StartPassword;
        private bool _devicePartBad;
        private DateTime _silentUntil = DateTime.MinValue;
        private volatile bool _disposed;

        public StandInDevice(string address, string type, bool startInFirmwareUpgradeMode = false)
        {
            Address = IPAddress.Parse(address);
            Type = type;
            byte[] octets = Address.GetAddressBytes();
            _registers[InstrumentId] = (ushort)type.Sum(character => character);
            _registers[PasswordSet] = 1;
            _registers[Mode] = OperatorMode;
            _registers[AccessPasscode] = 0;
            _registers[AccessGoto] = (ushort)(type.StartsWith("EPack") || type == "EPC2000" ? QuickStart : 0);
            _registers[HttpEnable] = 0;
            _registers[Mac] = 0x001A;
            _registers[Mac + 1] = (ushort)(0x2B00 | octets[1]);
            _registers[Mac + 2] = (ushort)((octets[2] << 8) | octets[3]);
            _registers[140] = octets[3];
            _registers[141] = 5;
            _registers[150] = 250;
            _registers[151] = 25;
            _registers[152] = 300;
            if (startInFirmwareUpgradeMode)
            {
                _devicePartBad = true;
                _registers[Mode] = FirmwareUpgradeMode;
                _registers[HttpEnable] = 1;
            }

            StartModbus();
            StartHttp();
            StartTftp();
            Print("started");
        }

        public IPAddress Address { get; private set; }
        public string Type { get; private set; }
        public string FirmwareVersion { get; private set; } = "2.00";
        public string DeviceVersion { get; private set; } = "2.00";
        public string BootVersion { get; private set; } = "1.00";

        public ushort this[string parameterName]
        {
            get
            {
                lock (_state)
                {
                    return _registers[AddressOf(parameterName)];
                }
            }
        }

        public string MacAddress
        {
            get
            {
                lock (_state)
                {
                    return string.Join("-", new[] { _registers[Mac], _registers[Mac + 1], _registers[Mac + 2] }
                        .SelectMany(word => new[] { word >> 8, word & 0xFF }).Select(octet => octet.ToString("X2")));
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_sockets)
            {
                foreach (Socket socket in _sockets)
                {
                    socket.Close();
                }
            }
        }

        private bool Silent
        {
            get
            {
                return _disposed || DateTime.UtcNow < _silentUntil;
            }
        }

        private bool HttpOn
        {
            get
            {
                return _registers[HttpEnable] != 0 || _registers[Mode] == FirmwareUpgradeMode;
            }
        }

        private static int AddressOf(string parameterName)
        {
            switch (parameterName)
            {
                case "Instrument.Mode": return Mode;
                case "Comms.PasswordSet": return PasswordSet;
                case "Access.Goto": return AccessGoto;
                case "Comms.HTTPEnable": return HttpEnable;
            }
            return _configuration.First(parameter => parameter.Value.Item1 == parameterName).Key;
        }

        /// <summary>
        /// Starts again after about a second: in firmware upgrade mode with HTTP on while the
        /// device part is bad, else in operator mode with HTTP off.
        /// </summary>
        private void Restart()
        {
            _silentUntil = DateTime.UtcNow.AddSeconds(1);
            _registers[Mode] = _devicePartBad ? FirmwareUpgradeMode : OperatorMode;
            _registers[HttpEnable] = (ushort)(_devicePartBad ? 1 : 0);
            Print("restarting");
        }

        /// <summary>
        /// Applies a register write; false when the device refuses it.
        /// </summary>
        private bool Write(int address, ushort value)
        {
            bool configuring = _registers[Mode] == ConfigurationMode;
            switch (address)
            {
                case Password:
                    if (_registers[PasswordSet] == 1 && !configuring)
                    {
                        return false;
                    }
                    _password = value;
                    _registers[PasswordSet] = 1;
                    Print("comms config password set");
                    return true;
                case Mode:
                    if (value == ConfigurationMode && _registers[Mode] != FirmwareUpgradeMode && (_registers[PasswordSet] == 0 || _registers[AccessPasscode] == _password))
                    {
                        _registers[Mode] = ConfigurationMode;
                        return true;
                    }
                    if (value == OperatorMode && _registers[Mode] != FirmwareUpgradeMode)
                    {
                        if (configuring)
                        {
                            Restart();
                        }
                        return true;
                    }
                    if (value == FirmwareUpgradeMode && configuring && _registers[AccessGoto] != QuickStart)
                    {
                        _devicePartBad = true;
                        Restart();
                        return true;
                    }
                    return false;
                case AccessPasscode:
                    _registers[AccessPasscode] = value;
                    return true;
                case QcodeFinish:
                    if (value != 1 || _registers[AccessGoto] != QuickStart)
                    {
                        return false;
                    }
                    _registers[AccessGoto] = 0;
                    Restart();
                    return true;
                case AccessGoto:
                case HttpEnable:
                    break;
                default:
                    if (!_configuration.ContainsKey(address))
                    {
                        return false;
                    }
                    break;
            }
            if (!configuring)
            {
                return false;
            }
            _registers[address] = value;
            return true;
        }

        /// <summary>
        /// Takes on a received image: its first line is its version. A device image clears the
        /// configuration to defaults and the password.
        /// </summary>
        private void TakeImage(string part, byte[] image)
        {
            string version = System.Text.Encoding.ASCII.GetString(image).Split('\n')[0].Trim();
            if (part == "firmware")
            {
                FirmwareVersion = version;
            }
            else if (part == "device")
            {
                DeviceVersion = version;
                _devicePartBad = false;
                foreach (KeyValuePair<int, Tuple<string, ushort>> parameter in _configuration)
                {
                    _registers[parameter.Key] = parameter.Value.Item2;
                }
                _registers[PasswordSet] = 0;
            }
            else
            {
                BootVersion = version;
            }
            Print("received " + part + " image " + version);
        }

        private void Print(string happening)
        {
            string[] modes = { "operator", "configuration", "firmware upgrade" };
            Console.WriteLine("{0} {1}: {2}; mode {3}, HTTP {4}, firmware {5}, device {6}{7}, boot {8}, password {9}{10}; {11}",
                Address, Type, happening, modes[_registers[Mode]], HttpOn ? "on" : "off", FirmwareVersion, DeviceVersion,
                _devicePartBad ? " (bad)" : string.Empty, BootVersion, _registers[PasswordSet] == 1 ? "set" : "not set",
                _registers[AccessGoto] == QuickStart ? ", QuickStart" : string.Empty,
                string.Join(", ", _configuration.Select(parameter => parameter.Value.Item1 + "=" + _registers[parameter.Key])));
        }

        private Socket Listen(SocketType socketType, ProtocolType protocolType, int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(Address, port));
            if (socketType == SocketType.Stream)
            {
                socket.Listen(16);
            }
            lock (_sockets)
            {
                _sockets.Add(socket);
            }
            return socket;
        }

        private void Serve(Socket listener, Action<Socket> handleConnection)
        {
            new Thread(() =>
            {
                while (!_disposed)
                {
                    Socket connection;
                    try
                    {
                        connection = listener.Accept();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    new Thread(() =>
                    {
                        using (connection)
                        {
                            try
                            {
                                handleConnection(connection);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void StartModbus()
        {
            Serve(Listen(SocketType.Stream, ProtocolType.Tcp, 502), connection =>
            {
                byte[] header = new byte[7];
                while (!Silent && Receive(connection, header))
                {
                    byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    if (!Receive(connection, pdu) || Silent)
                    {
                        return;
                    }
                    byte[] answer;
                    lock (_state)
                    {
                        answer = Answer(pdu);
                    }
                    byte[] frame = new byte[7 + answer.Length];
                    Array.Copy(header, frame, 4);
                    frame[4] = (byte)((answer.Length + 1) >> 8);
                    frame[5] = (byte)(answer.Length + 1);
                    frame[6] = header[6];
                    Array.Copy(answer, 0, frame, 7, answer.Length);
                    connection.Send(frame);
                }
            });
        }

        private byte[] Answer(byte[] pdu)
        {
            int address = (pdu[1] << 8) | pdu[2];
            int value = (pdu[3] << 8) | pdu[4];
            if (pdu[0] == 3)
            {
                List<byte> answer = new List<byte> { 3, (byte)(2 * value) };
                for (int register = address; register < address + value; register++)
                {
                    ushort registerValue;
                    if (register == InstrumentVersion)
                    {
                        Version version;
                        registerValue = (ushort)(Version.TryParse(DeviceVersion, out version) ? version.Major * 100 + version.Minor : 0);
                    }
                    else if (register == Password || !_registers.TryGetValue(register, out registerValue))
                    {
                        return new byte[] { 0x83, 2 };
                    }
                    answer.Add((byte)(registerValue >> 8));
                    answer.Add((byte)registerValue);
                }
                return answer.ToArray();
            }
            if (pdu[0] == 6)
            {
                return Write(address, (ushort)value) ? pdu : new byte[] { 0x86, 3 };
            }
            return new byte[] { (byte)(pdu[0] | 0x80), 1 };
        }

        private static bool Receive(Socket connection, byte[] buffer)
        {
            int received = 0;
            while (received < buffer.Length)
            {
                int count = connection.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
                if (count == 0)
                {
                    return false;
                }
                received += count;
            }
            return true;
        }
    }
}
