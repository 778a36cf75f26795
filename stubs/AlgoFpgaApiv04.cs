// Stand-in for the device programmer's FPGA (AlgoApi.AlgoFpgaApiv04) with a serial NOR flash chip in its socket,
// which are not available here. The chip lives in memory: a main array, a secured OTP area (also holding the security
// areas), the status (1-4), configuration, security, lock and password registers, the solid protection bits and a
// unique ID; the interface modes (4-byte address, QPI, STR and DTR octal). Every answer is computed from that state by the command table in the constructor (one line per opcode:
// add the opcodes another part uses there). Its starting state can be read from a small JSON file (LoadChipState).
using System.Buffers.Binary;
using System.Text.Json;
using AlgoFoundation;

namespace AlgoApi
{
    public class AlgoFpgaApiv04 : IAlgoFpgaV04
    {
        /// <summary>
        /// One chip command: the byte address sent, the data bytes written and the number of bytes the
        /// FPGA clocks in. It answers the bytes read (null when the command reads nothing) and throws
        /// InvalidOperationException when the chip refuses it.
        /// </summary>
        private delegate byte[] ChipCommand(uint address, byte[] data, int readLength);

        private readonly Dictionary<uint, ChipCommand> _commands;
        private byte[] _sliceData = Array.Empty<byte>();
        private spiApiResponse _pendingResult;
        private readonly Dictionary<string, bool> _pins = new();
        private readonly List<byte> _pinFrame = new();
        private bool _octalWriteEnabled;

        /// <param name="mainArraySize">bytes of the main array</param>
        /// <param name="jedecId">the bytes the chip answers to Read Identification (0x9F)</param>
        /// <param name="otpSize">bytes of the secured OTP area; the default leaves room for the largest areas the drivers address</param>
        public AlgoFpgaApiv04(long mainArraySize, byte[] jedecId, int otpSize = 0x4000)
        {
            JedecId = jedecId;
            MainArray = Enumerable.Repeat((byte)0xFF, (int)mainArraySize).ToArray();
            Otp = Enumerable.Repeat((byte)0xFF, otpSize).ToArray();

            _commands = new Dictionary<uint, ChipCommand>
            {
                [0x9F] = (address, data, readLength) => Repeat(JedecId, readLength),          // read identification
                [0x05] = (address, data, readLength) => Repeat(new[] { Status }, readLength),   // read status register
                [0x15] = (address, data, readLength) => Repeat(new[] { Configuration }, readLength),
                [0x2B] = (address, data, readLength) => Repeat(new[] { Security }, readLength),
                [0x01] = (address, data, readLength) => WriteStatusAndConfiguration(data.Length > 0 ? data : new[] { (byte)(address >> 8), (byte)address }),
                [0x2F] = (address, data, readLength) => SetSecurity(0x02),                      // lock down secured OTP
                [0x68] = (address, data, readLength) => SetSecurity(0x80),                      // write protection select
                [0x98] = (address, data, readLength) => { DynamicProtection = false; return null; },   // gang block unlock
                [0xB1] = (address, data, readLength) => { InSecuredOtp = true; return null; },  // enter secured OTP
                [0xC1] = (address, data, readLength) => { InSecuredOtp = false; return null; }, // exit secured OTP
                [0x3B] = Read,                                                                  // dual output read
                [0x6B] = Read,                                                                  // quad output read
                [0x38] = Program,                                                               // quad page program
                [0xD8] = (address, data, readLength) => Erase(address, 0x10000),                // 64 KB block erase
                [0x3C] = Read,                                                                  // dual output read, 4-byte address
                [0x6C] = Read,                                                                  // quad output read, 4-byte address
                [0x3E] = Program,                                                               // quad page program, 4-byte address
                [0xDC] = (address, data, readLength) => Erase(address, 0x10000),                // 64 KB block erase, 4-byte address
                [0x00] = (address, data, readLength) => null,                                   // no operation (the drivers' dummy read)
                [0x35] = (address, data, readLength) => { Qpi |= readLength == 0; return Repeat(new[] { Status2 }, readLength); },   // read status register 2; sent with nothing to read: enter QPI
                [0x31] = (address, data, readLength) => { Status2 = (byte)(data[0] | (Status2 & 0x3A)); return null; },    // QE and the lock bits are one-time
                [0x11] = (address, data, readLength) => { Configuration = (byte)((data[0] & ~FourByteModeBit) | (Configuration & FourByteModeBit)); return null; },
                [0xBE] = (address, data, readLength) => Repeat(new[] { Status4 }, readLength),  // read status register 4
                [0xBF] = (address, data, readLength) => { Status4 = data[0]; return null; },    // write status register 4
                [0xB7] = (address, data, readLength) => { Configuration |= FourByteModeBit; return null; },          // enter 4-byte mode
                [0xE9] = (address, data, readLength) => { Configuration &= (byte)~FourByteModeBit; return null; },   // exit 4-byte mode
                [0x4B] = (address, data, readLength) => Repeat(UniqueId, readLength),           // read unique ID
                [0x34] = Program,                                                               // quad page program, 4-byte address
                [0x48] = (address, data, readLength) => Otp.Skip((int)SecurityArea(address, readLength, false)).Take(readLength).ToArray(),
                [0x42] = ProgramSecurityArea,
                [0x44] = (address, data, readLength) => { Array.Fill(Otp, (byte)0xFF, (int)SecurityArea(address & ~0xFFFu, 0x1000, true), 0x1000); return null; },
                [0x2D] = (address, data, readLength) => Repeat(new[] { (byte)LockRegisterValue, (byte)(LockRegisterValue >> 8) }, readLength),
                [0x2C] = (address, data, readLength) => { LockRegister &= (ushort)(data[0] | (data.Length > 1 ? data[1] << 8 : 0xFF00)); return null; },  // bits only clear
                [0xE2] = (address, data, readLength) => Repeat(new[] { SolidProtection.Contains(address) ? (byte)0xFF : (byte)0x00 }, readLength),
                [0xE3] = (address, data, readLength) => { CheckSolidProtectionChangeable(); SolidProtection.Add(address); return null; },
                [0xE4] = (address, data, readLength) => { CheckSolidProtectionChangeable(); SolidProtection.Clear(); return null; },
                [0xA7] = (address, data, readLength) => Repeat(new[] { SolidProtectionChangeable ? (byte)0x01 : (byte)0x00 }, readLength),  // read SPB lock
                [0x27] = (address, data, readLength) => Repeat(Password, readLength),           // read password
                [0x28] = WritePassword,
                [0x29] = (address, data, readLength) => { PasswordUnlocked = data.SequenceEqual(Password); return null; },   // password unlock
                [0x03] = Read,                                                                  // read
                [0x0C] = Read,                                                                  // fast read, 4-byte address
                [0x7C] = Read,                                                                  // octal output read, 4-byte address
                [0xEB] = Read,                                                                  // quad I/O read
                [0x02] = Program,                                                               // page program
                [0x12] = Program,                                                               // page program, 4-byte address
                [0xF5] = (address, data, readLength) => { Qpi = false; return null; },          // exit QPI
                [0x71] = (address, data, readLength) => Repeat(new[] { address == 0x40000000 ? ConfigurationRegister2 : InterfaceMode }, readLength),
                [0x72] = (address, data, readLength) => WriteConfigurationRegister2(address, data[0]),
                [0x16] = (address, data, readLength) => Repeat(FastBoot, readLength),           // read fast boot register
                [0x17] = (address, data, readLength) => ProgramBits(FastBoot, data),            // write fast boot register
                [0x18] = (address, data, readLength) => { Array.Fill(FastBoot, (byte)0xFF); return null; },   // erase fast boot register
            };
        }

        public byte[] JedecId { get; set; }

        public byte[] MainArray { get; }

        public byte[] Otp { get; }

        public byte Status { get; set; }

        public byte Configuration { get; set; }

        public byte Security { get; set; }

        public byte Status2 { get; set; }

        public byte Status4 { get; set; }

        /// <summary>
        /// The bit of the register read by 0x15 that shows 4-byte address mode (set by 0xB7, cleared
        /// by 0xE9); writes of that register keep it.
        /// </summary>
        public byte FourByteModeBit { get; set; } = 0x01;

        public byte[] UniqueId { get; set; } = Guid.NewGuid().ToByteArray();

        /// <summary>
        /// Bits 15-0 as 0x2D reads them low byte first: bit 6 (SPBLKDN) cleared freezes the solid
        /// protection bits, bit 2 (PWDMLB) cleared selects password protection mode.
        /// </summary>
        public ushort LockRegister { get; set; } = 0xFFFF;

        /// <summary>
        /// The addresses whose solid protection bit is set (0xE3), as the drivers address them.
        /// </summary>
        public HashSet<uint> SolidProtection { get; } = new();

        /// <summary>
        /// The password register's bytes in the order 0x28 sends them; all 0xFF when not written.
        /// </summary>
        public byte[] Password { get; private set; } = Enumerable.Repeat((byte)0xFF, 8).ToArray();

        /// <summary>
        /// In password protection mode the solid protection bits are locked after power-up until a
        /// password unlock (0x29) with the stored password.
        /// </summary>
        public bool PasswordUnlocked { get; private set; }

        public bool Powered { get; private set; }

        public VoltageLevel IoVoltage { get; private set; }

        public bool InSecuredOtp { get; private set; }

        /// <summary>
        /// In individual block protection mode (security bit 7) every block is dynamically protected
        /// after power-up until a gang block unlock.
        /// </summary>
        public bool DynamicProtection { get; private set; }

        public bool FactoryMode { get; private set; }

        /// <summary>
        /// Configuration register 2 at address 0x40000000 (one-time bits): bits 1-0 the interface mode at power-up
        /// (11 SPI, 10 STR OPI, 01 DTR OPI), bit 3 clear for parity checking of DTR OPI commands.
        /// </summary>
        public byte ConfigurationRegister2 { get; set; } = 0xFF;

        /// <summary>
        /// Configuration register 2 at address 0: the interface mode, 0 SPI, 1 STR OPI, 2 DTR OPI. In an octal
        /// mode the chip takes only octal commands and the bus reads 0xFF.
        /// </summary>
        public byte InterfaceMode { get; private set; }

        public bool Qpi { get; private set; }

        /// <summary>
        /// The lock register as 0x2D reads it: in password protection mode (since power-up) SPBLKDN is
        /// volatile and reads 1 only after a password unlock.
        /// </summary>
        public ushort LockRegisterValue => PasswordModeAtPowerUp ? (ushort)(LockRegister & ~0x40 | (PasswordUnlocked ? 0x40 : 0)) : LockRegister;

        public bool PasswordModeAtPowerUp { get; private set; }

        public byte[] FastBoot { get; } = Enumerable.Repeat((byte)0xFF, 4).ToArray();

        /// <summary>
        /// Reads the chip's starting state from a JSON file such as
        /// {"JedecId": "C2 25 38", "Status": 0, "Configuration": 0, "Security": 2, "LockRegister": 65531, "Password": "08 07 06 05 04 03 02 01",
        /// "ConfigurationRegister2": 254, "SolidProtection": [0], "FourByteModeBit": 32, "MainArray": "flash.bin", "Otp": "otp.bin"};
        /// every key is optional and the files, named relative to the JSON file, are copied to address 0.
        /// </summary>
        public void LoadChipState(string path)
        {
            ChipState state = JsonSerializer.Deserialize<ChipState>(File.ReadAllText(path));
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (state.JedecId != null)
            {
                JedecId = Convert.FromHexString(state.JedecId.Replace(" ", ""));
            }
            Status = state.Status;
            Configuration = state.Configuration;
            Security = state.Security;
            Status2 = state.Status2;
            Status4 = state.Status4;
            LockRegister = state.LockRegister ?? LockRegister;
            ConfigurationRegister2 = state.ConfigurationRegister2;
            FourByteModeBit = state.FourByteModeBit ?? FourByteModeBit;
            SolidProtection.UnionWith(state.SolidProtection ?? Array.Empty<uint>());
            if (state.Password != null)
            {
                Password = Convert.FromHexString(state.Password.Replace(" ", ""));
            }
            if (state.UniqueId != null)
            {
                UniqueId = Convert.FromHexString(state.UniqueId.Replace(" ", ""));
            }
            if (state.MainArray != null)
            {
                File.ReadAllBytes(Path.Combine(folder, state.MainArray)).CopyTo(MainArray, 0);
            }
            if (state.Otp != null)
            {
                File.ReadAllBytes(Path.Combine(folder, state.Otp)).CopyTo(Otp, 0);
            }
        }

        /// <summary>
        /// The host streams the data of the next write or verify here; a verify repeats shorter data
        /// over its range (a blank check hands over its pattern only).
        /// </summary>
        public void LoadSliceData(byte[] data)
        {
            _sliceData = data;
        }

        public spiApiResponse SetDeviceSupply(bool on, VoltageLevel ioVoltage)
        {
            Powered = on;
            IoVoltage = ioVoltage;
            InSecuredOtp = false;
            FactoryMode = false;
            DynamicProtection = (Security & 0x80) != 0;
            PasswordUnlocked = false;
            PasswordModeAtPowerUp = (LockRegister & 0x04) == 0;
            Qpi = false;
            InterfaceMode = (byte)(~ConfigurationRegister2 & 0x03);
            _octalWriteEnabled = false;
            _pins.Clear();
            _pinFrame.Clear();
            return Answer(null);
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint addr, int numOfPages, int sliceSize, out byte[] readData)
        {
            return Execute(command.Instruction, addr, null, numOfPages * sliceSize, out readData, command);
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint addr, byte[] wrData, bool endCommand = true, bool waitForFpgaDone = true)
        {
            return Execute(command.Instruction, addr, wrData, 0, out _, command);
        }

        /// <summary>
        /// EX1 is the chip select, EX18 the clock and EX9 to EX16 the data lines IO0 to IO7. In DTR OPI mode the
        /// chip samples a byte on each clock edge and takes the frame when the chip select rises.
        /// </summary>
        public void SetPin(string pin, bool level)
        {
            bool wasHigh = _pins.GetValueOrDefault(pin, pin == "EX1");
            _pins[pin] = level;
            if (pin == "EX1" && level != wasHigh)
            {
                if (level && Powered && InterfaceMode == 2)
                {
                    OctalCommand(_pinFrame.ToArray(), true);
                }
                _pinFrame.Clear();
            }
            else if (pin == "EX18" && level != wasHigh && !_pins.GetValueOrDefault("EX1", true))
            {
                _pinFrame.Add((byte)Enumerable.Range(0, 8).Sum(bit => _pins.GetValueOrDefault($"EX{9 + bit}") ? 1 << bit : 0));
            }
        }

        public bool ReadPin(string pin)
        {
            return _pins.GetValueOrDefault(pin);
        }

        /// <summary>
        /// Drops the result of the erase, write or verify started last.
        /// </summary>
        public void ResetCommandInterface()
        {
            _pendingResult = null;
        }

        public spiApiResponse EraseDevice(SQspiCommandParameters command, uint numBlocks, uint blockSize, uint address, uint blockStep, int timeoutMs)
        {
            _pendingResult = Answer(null);
            for (uint block = 0; block < numBlocks && !_pendingResult.Fail; block++)
            {
                _pendingResult = Execute(command.Instruction, address + block * blockStep, null, 0, out _);
            }
            return _pendingResult;
        }

        public spiApiResponse EndVerifyData(int timeoutMs)
        {
            spiApiResponse result = _pendingResult ?? Answer(null);
            _pendingResult = null;
            return result;
        }

        public spiApiResponse BeginWriteData(SQspiCommandParameters command, long numSlices, long pageSize, long address, long chunkSize)
        {
            _pendingResult = Execute(command.Instruction, (uint)(address * pageSize), Repeat(_sliceData, (int)(numSlices * pageSize)), 0, out _);
            return _pendingResult;
        }

        public spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numSlices, long pageSize, long sliceSize, long address, long chunkSize)
        {
            uint start = (uint)(address * pageSize);
            _pendingResult = Execute(command.Instruction, start, null, (int)(numSlices * pageSize), out byte[] actual);
            byte[] expected = Repeat(_sliceData, actual.Length);
            int mismatch = Enumerable.Range(0, actual.Length).FirstOrDefault(index => actual[index] != expected[index], -1);
            if (!_pendingResult.Fail && mismatch >= 0)
            {
                _pendingResult = new spiApiResponse(true, $"Verify mismatch at 0x{start + mismatch:X} - Expected:0x{expected[mismatch]:X2} - Actual:0x{actual[mismatch]:X2}", Status);
            }
            return _pendingResult;
        }

        public spiApiResponse ReadData(SQspiCommandParameters command, uint address, uint numSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs)
        {
            spiApiResponse result = Execute(command.Instruction, address * pageSize, null, (int)Math.Min(data.Length, numSlices * sliceSize), out byte[] read);
            read.CopyTo(data, 0);
            return result;
        }

        public void EnableWren2(int enable = 1, int command = 65, int option1 = 0, int option2 = 0, int option3 = 0)
        {
            FactoryMode = enable != 0;
        }

        public string CreateStringFromBuffer(string prefix, byte[] buffer)
        {
            return prefix + string.Join(" ", buffer.Select(value => value.ToString("X2")));
        }

        public spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, int numBytes)
        {
            byte[] data = Enumerable.Range(0, numBytes).Select(index => (byte)(value >> (8 * (numBytes - 1 - index)))).ToArray();
            return Execute(command.Instruction, 0, data, 0, out _);
        }

        public apiResponseDetails ReadSpecialData(byte command, int numBytes, int timeout, SPECIAL_READ_ACCESS access)
        {
            Execute(command, 0, null, numBytes, out byte[] readData);
            return new apiResponseDetails(readData);
        }

        private spiApiResponse Execute(uint opcode, uint address, byte[] data, int readLength, out byte[] readData, SQspiCommandParameters command = null)
        {
            readData = new byte[readLength];
            if (!Powered)
            {
                return Refuse("device not powered");
            }
            if (command?.InstrLength == 8 || InterfaceMode != 0)
            {
                // Octal commands reach the chip only in STR OPI mode, and in an octal mode it takes nothing else.
                if (command?.InstrLength == 8 && InterfaceMode == 1)
                {
                    byte[] addressBytes = Enumerable.Range(0, command.AddressLength).Select(index => (byte)(address >> (8 * (command.AddressLength - 1 - index)))).ToArray();
                    OctalCommand(addressBytes.Prepend((byte)opcode).Concat(data ?? Array.Empty<byte>()).ToArray(), false);
                }
                Array.Fill(readData, (byte)0xFF);
                return Answer(null);
            }
            if (!_commands.TryGetValue(opcode, out ChipCommand chipCommand))
            {
                return Refuse($"command 0x{opcode:X2} not answered by the device");
            }
            try
            {
                readData = chipCommand(address, data ?? Array.Empty<byte>(), readLength) ?? readData;
                return Answer(null);
            }
            catch (InvalidOperationException refusal)
            {
                return Refuse(refusal.Message);
            }
        }

        private spiApiResponse Answer(string text)
        {
            return new spiApiResponse(false, text ?? "Pass", Status);
        }

        private spiApiResponse Refuse(string text)
        {
            return new spiApiResponse(true, "Fail - " + text, Status);
        }

        private static byte[] Repeat(byte[] pattern, int length)
        {
            var repeated = new byte[length];
            for (int index = 0; index < length; index++)
            {
                repeated[index] = pattern.Length == 0 ? (byte)0xFF : pattern[index % pattern.Length];
            }
            return repeated;
        }

        private byte[] CurrentArray => InSecuredOtp ? Otp : MainArray;

        private byte[] Read(uint address, byte[] data, int readLength)
        {
            CheckRange(address, readLength);
            return CurrentArray.Skip((int)address).Take(readLength).ToArray();
        }

        private byte[] Program(uint address, byte[] data, int readLength)
        {
            CheckRange(address, data.Length);
            if (InSecuredOtp && (Security & 0x02) != 0)
            {
                throw new InvalidOperationException("secured OTP area is locked down");
            }
            if (!InSecuredOtp && IsProtected())
            {
                throw new InvalidOperationException($"program at 0x{address:X} - block is protected");
            }
            for (int index = 0; index < data.Length; index++)
            {
                // Programming only clears bits; an erase sets them again.
                CurrentArray[address + index] &= data[index];
            }
            return null;
        }

        private byte[] Erase(uint address, int size)
        {
            if (InSecuredOtp)
            {
                throw new InvalidOperationException("erase is not accepted in secured OTP mode");
            }
            uint start = address & ~(uint)(size - 1);
            CheckRange(start, size);
            if (IsProtected())
            {
                throw new InvalidOperationException($"erase at 0x{start:X} - block is protected");
            }
            Array.Fill(MainArray, (byte)0xFF, (int)start, size);
            return null;
        }

        private bool IsProtected()
        {
            return (Security & 0x80) != 0 && DynamicProtection;
        }

        /// <summary>
        /// One-time bits: programming only clears them.
        /// </summary>
        private static byte[] ProgramBits(byte[] register, byte[] data)
        {
            for (int index = 0; index < Math.Min(register.Length, data.Length); index++)
            {
                register[index] &= data[index];
            }
            return null;
        }

        private byte[] WriteConfigurationRegister2(uint address, byte value)
        {
            if (address == 0x40000000)
            {
                ConfigurationRegister2 &= value;
            }
            else if (address == 0)
            {
                InterfaceMode = (byte)(value & 0x03);
            }
            return null;
        }

        /// <summary>
        /// An octal command: the opcode and its inverse, then for a register write a 4-byte address and the
        /// data. With parity checking on, a DTR frame ends with a check pair: both bytes the inverse of the XOR
        /// of the address and data bytes. A write needs a write enable (06 F9) just before it.
        /// </summary>
        private void OctalCommand(byte[] frame, bool dtr)
        {
            if (frame.Length < 2 || frame[1] != (byte)~frame[0])
            {
                return;
            }
            bool writeEnabled = _octalWriteEnabled;
            _octalWriteEnabled = frame[0] == 0x06;
            if (frame[0] != 0x72 || !writeEnabled || frame.Length < 7)
            {
                return;
            }
            if (dtr && (ConfigurationRegister2 & 0x08) == 0)
            {
                byte check = (byte)~frame[2..^2].Aggregate(0, (parity, value) => parity ^ value);
                if (frame[^2] != check || frame[^1] != check)
                {
                    return;
                }
            }
            WriteConfigurationRegister2(BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(2)), frame[6]);
        }

        private void CheckRange(uint address, int length)
        {
            if (address + length > CurrentArray.Length)
            {
                throw new InvalidOperationException($"address 0x{address:X} + 0x{length:X} is outside the {(InSecuredOtp ? "secured OTP area" : "main array")}");
            }
        }

        private bool SolidProtectionChangeable => (LockRegisterValue & 0x40) != 0 && ((LockRegister & 0x04) != 0 || PasswordUnlocked);

        private void CheckSolidProtectionChangeable()
        {
            if (!SolidProtectionChangeable)
            {
                throw new InvalidOperationException("solid protection bits are locked down");
            }
        }

        private byte[] WritePassword(uint address, byte[] data, int readLength)
        {
            if ((LockRegister & 0x04) == 0)
            {
                throw new InvalidOperationException("password register is locked in password protection mode");
            }
            // Like the array, the one-time password register only clears bits.
            Password = Password.Zip(data, (stored, written) => (byte)(stored & written)).ToArray();
            return null;
        }

        private byte[] WriteStatusAndConfiguration(byte[] data)
        {
            // The busy and write enable bits (1-0) read 0 once the write is done. With write
            // protection select set, the block protection bits read 1 and SRWD keeps its value.
            Status = (Security & 0x80) != 0
                ? (byte)((data[0] & 0x40) | (Status & 0x80) | 0x3C)
                : (byte)(data[0] & 0xFC);
            if (data.Length > 1)
            {
                // TB (bit 3) is one-time programmable: once set it stays set.
                Configuration = (byte)(data[1] | (Configuration & 0x08));
            }
            return null;
        }

        private byte[] SetSecurity(byte bits)
        {
            // Both bits are one-time programmable.
            Security |= bits;
            if ((bits & 0x80) != 0)
            {
                Status |= 0x3C;
            }
            return null;
        }

        /// <summary>
        /// Security areas 1-3 are the 4 KB at 0x1000, 0x2000 and 0x3000 of the OTP array; status
        /// register 2 bits 3-5 lock them. Answers the address when the access stays in one area.
        /// </summary>
        private uint SecurityArea(uint address, int length, bool modify)
        {
            uint area = address / 0x1000;
            if (area < 1 || area > 3 || address % 0x1000 + length > 0x1000)
            {
                throw new InvalidOperationException($"address 0x{address:X} + 0x{length:X} is outside the security areas");
            }
            if (modify && (Status2 & (0x08 << (int)(area - 1))) != 0)
            {
                throw new InvalidOperationException($"security area {area} is locked");
            }
            return address;
        }

        private byte[] ProgramSecurityArea(uint address, byte[] data, int readLength)
        {
            SecurityArea(address, data.Length, true);
            for (int index = 0; index < data.Length; index++)
            {
                Otp[address + index] &= data[index];
            }
            return null;
        }

        private class ChipState
        {
            public string JedecId { get; set; }

            public byte Status { get; set; }

            public byte Configuration { get; set; }

            public byte Security { get; set; }

            public byte Status2 { get; set; }

            public byte Status4 { get; set; }

            public ushort? LockRegister { get; set; }

            public string Password { get; set; }

            public string UniqueId { get; set; }

            public byte ConfigurationRegister2 { get; set; } = 0xFF;

            public uint[] SolidProtection { get; set; }

            public byte? FourByteModeBit { get; set; }

            public string MainArray { get; set; }

            public string Otp { get; set; }
        }
    }
}
