/*
 * Implements operations for the device's secured OTP area and its password and lock registers.
 * Each operation sends commands through the shared AlgoFpgaApiv04 instance and reads page size,
 * busy timeout and job type from AlgoMx66X45GAlgorithmSettings. The OTP blank check enters the
 * secured area in BeginRange, checks pages against an all-0xFF buffer between BeginWrite and
 * EndWrite, and exits in EndRange, so those calls are expected in that order. The OTP read instead
 * enters and leaves the area inside each Read, after BeginRange has recorded the region. The two
 * register classes act in Run on the current JobOperation: Program writes only a non-default value
 * and then verifies, Verify compares the device with the configured value, and Read reports what
 * the device holds.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface;
using AlbeRo.Viper.DriverInterface.Driver;

using System.ComponentModel;

namespace Mx25X35F.AlgoMx66X45G
{
    /// <summary>
    /// Blank-checks OTP pages. It hands the framework one page of 0xFF bytes as repeat data and has
    /// the FPGA read each page with _readCommand and verify it against that pattern. BeginRange
    /// enters the secured OTP area and EndRange leaves it, so every BeginWrite/EndWrite pair is
    /// expected to fall between them.
    /// </summary>
    [Serializable]
    public class OtpBlankCheckOperation : IRepeatDataV3
    {

        private AlgoMx66X45GAlgorithmSettings _parms;
        private AlgoFpgaApiv04 _api;
        private SQspiCommandParameters _readCommand;
        /// <summary>
        /// Expected content of one blank OTP page. The constructor fills all OtpPageSize bytes with
        /// 0xFF, and RepeatData returns this same array.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Base address added to every slice offset before the device is addressed. For example,
        /// slice offset 0x40 with a base of 0x1000 is verified at 0x1040.
        /// </summary>
        private UInt32 _memOffset;

        public OtpBlankCheckOperation(AlgoFpgaApiv04 api, AlgoMx66X45GAlgorithmSettings parameters, SQspiCommandParameters readCommand, UInt32 memPageOffset)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _memOffset = memPageOffset;
            _enabled = true;
            buffer = new byte[_parms.OtpPageSize];
            for (int i = 0; i < _parms.OtpPageSize; i++)
                buffer[i] = 0xFF;
        }

        public bool Optional { get { return true; } }
        private bool _enabled = true;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Verify OTP"; } }
        public bool ModifiesDevice { get { return false; } }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Command 0xB1 is sent with no data bytes. If it fails, DeviceWriteError is thrown
            // before any page is verified, and no exit command is sent.
            SQspiCommandParameters mtp_cmd = new SQspiCommandParameters("Enter Secured OTP", 0xB1, 1, 1, 1, 0, 0, 0);
            spiApiResponse resp = _api.WriteCmdFifoData(mtp_cmd, 0, new byte[0], false, false);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceWriteError, " Failed to enter secured OTP area - Status: " + resp.ResponseString);
            }
        }


        /// <summary>
        /// Equals OtpPageSize, so each slice is one OTP page. That is why the same value goes to
        /// BeginVerifyData both as slice size and as page size.
        /// </summary>
        public long SliceSize { get { return _parms.OtpPageSize; } }

        public void BeginWrite(IMultiSlice slice)
        {
            // Starts a verify over NumberOfSlices pages at SliceOffset plus _memOffset. The error
            // text reports only SliceOffset, without the base added.
            spiApiResponse resp = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize, SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);

            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFailed, $"OTP BlankCheck - Page: {slice.SliceOffset} - {resp.ResponseString}");
            }

        }

        public void EndWrite(IMultiSlice slice)
        {
            // Collects the result of the verify started in BeginWrite and turns a failing response
            // into BlankCheckFailed.
            spiApiResponse resp = _api.EndVerifyData(9000);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFailed, "OTP BlankCheck " + resp.ResponseString);
            }
        }

        public void EndRange()
        {
            SQspiCommandParameters mtp_cmd = new SQspiCommandParameters("Exit Secured OTP", 0xC1, 1, 1, 1, 0, 0, 0);
            spiApiResponse resp = _api.WriteCmdFifoData(mtp_cmd, 0, new byte[0], false, false);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceWriteError, " Failed to exit secured OTP area - Status: " + resp.ResponseString);
            }
        }

        /// <summary>
        /// Sends the same exit sequence as EndRange(); the rangeCrcs argument is not read.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            SQspiCommandParameters mtp_cmd = new SQspiCommandParameters("Exit Secured OTP", 0xC1, 1, 1, 1, 0, 0, 0);
            spiApiResponse resp = _api.WriteCmdFifoData(mtp_cmd, 0, new byte[0], false, false);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceWriteError, " Failed to exit secured OTP area - Status: " + resp.ResponseString);
            }
        }

        /// <summary>
        /// In AlgoMx66X45GPasswordRegister.Validate, true goes together with an added error. So
        /// returning false here reports nothing to fix.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }


        /// <summary>
        /// Both setters discard the value, so the repeat pattern stays one OtpPageSize page of
        /// 0xFF.
        /// </summary>
        public long RepeatLength { get { return _parms.OtpPageSize; } set { } }

        public byte[] RepeatData { get { return buffer; } set { } }

    }

    /// <summary>
    /// Reads OTP pages into the framework's slices. BeginRange stores the region whose
    /// SliceSizeBytes Read passes to the device, so it must run before Read; otherwise
    /// _currentRegion is null and Read throws NullReferenceException.
    /// </summary>
    [Serializable]
    class OtpReadOperation : IProduceData
    {
        private AlgoFpgaApiv04 _api;
        private AlgoMx66X45GAlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;

        private SQspiCommandParameters _readCommand;

        /// <summary>
        /// Starts as OtpPageSize and is exposed through the settable SliceSize. Read itself still
        /// uses _parms.OtpPageSize directly, not this field.
        /// </summary>
        private long _pageSize;

        /// <summary>
        /// Byte offset of the range's first slice, used only in the log line. For example,
        /// startSliceIndex 3 with an OtpPageSize of 0x200 gives 0x600.
        /// </summary>
        private uint _startOffset;
        private uint _memOffset;

        public OtpReadOperation(AlgoFpgaApiv04 api, AlgoMx66X45GAlgorithmSettings parameters, SQspiCommandParameters readCommand, UInt32 memPageOffset)
        {
            _api = api;
            _parms = parameters;
            _pageSize = _parms.OtpPageSize;
            _readCommand = readCommand;
            _memOffset = memPageOffset;

            Enabled = true;
        }

        public void Read(IMultiSlice dataSlice)
        {
            
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
      
            // Each Read call enters the secured OTP area and exits it again. A failure at any step
            // throws, and the later steps are then not run, but a failed read still exits the area.
            SQspiCommandParameters mtp_cmd = new SQspiCommandParameters("Enter Secured OTP", 0xB1, 1, 1, 1, 0, 0, 0);
            spiApiResponse resp = _api.WriteCmdFifoData(mtp_cmd, 0, new byte[0], false, false);


            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceWriteError, " Failed to enter secured OTP area - Status: " + resp.ResponseString);
            }

            // Reads NumberOfSlices slices of the region's SliceSizeBytes each into dataSlice.Data,
            // starting at SliceOffset plus _memOffset. The long values are cast to uint, so
            // anything above uint.MaxValue is truncated.
            resp = _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset + _memOffset, (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, (uint)_parms.OtpPageSize, dataSlice.Data, (uint)_parms.BusyTimeoutMs);

            if (resp.Fail)
            {
                // The exit response is ignored here, so the exception raised describes the failed
                // read, not a possible exit failure.
                _api.WriteCmdFifoData(new SQspiCommandParameters("Exit Secured OTP", 0xC1, 1, 1, 1, 0, 0, 0), 0, new byte[0], false, false);
                throw new ViperException(ErrorCodes.DeviceReadError, " Failed to read secured OTP area - Status: " + resp.ResponseString);
            }
            
            mtp_cmd = new SQspiCommandParameters("Exit Secured OTP", 0xC1, 1, 1, 1, 0, 0, 0);
            resp = _api.WriteCmdFifoData(mtp_cmd, 0, new byte[0], false, false);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceWriteError, " Failed to exit secured OTP area - Status: " + resp.ResponseString);
            }
            // Reached only when enter, read and exit all succeed. Any earlier failure leaves by
            // exception without this reset.
            _api.ResetCommandInterface();


        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }

        public void EndRange()
        {

        }

        /// <summary>
        /// The setter changes only what SliceSize reports; it does not affect the page size used in
        /// Read.
        /// </summary>
        public long SliceSize { get { return _pageSize; } set { _pageSize = value; } }
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }

        public string Name { get { return "Read OTP"; } }

        public bool ModifiesDevice { get { return false; } }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Programs, verifies or reads the device's 8-byte password register according to
    /// _parms.JobOperation. Every path first reads the lock register and does nothing further when
    /// password protection mode is active.
    /// </summary>
    [Serializable]
    class AlgoMx66X45GPasswordRegister : IRun
    {
        private AlgoFpgaApiv04 _api;
        private AlgoMx66X45GAlgorithmSettings _parms;

        private const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
                                        "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
                                        "If the device is in password protection mode, the correct password must be provided to unlock programming of the Solid Protectin bits.";

        /// <summary>
        /// An all-0xFF value treated as an unprogrammed register. Its length of 8 is what Validate
        /// requires, and Run compares against it to decide whether a write is needed.
        /// </summary>
        private static readonly byte[] _defaultPassword = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        public bool Optional { get { return true; } }
        public string Name { get { return "Security Settings"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        /// <summary>
        /// Holds the configured value for Program and Verify. A Read replaces it with the value
        /// read from the device.
        /// </summary>
        [Configurable("Password Register [64-0]",
                        ConfigurationAccess.Admin,
                        PASS_HELP_TEXT,
                        ConfigurationPresentation.HexString)]
        [DependentConfigurableAttribute("Write Protection Select (0x80)", Condition.Equal, true)]
        public byte[] Password { get; set; }

        private byte _readLockRegCommand = 0x2D;
        private byte _readPassRegCommand = 0x27;
        private byte _writePassRegCommand = 0x28;

        public AlgoMx66X45GPasswordRegister(AlgoFpgaApiv04 api, AlgoMx66X45GAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
            // Password starts as the default array itself. With no configured value, Program
            // writes nothing and only checks that the register still reads all 0xFF.
            Password = _defaultPassword;
        }

        public void Run()
        {
            // JobOperation values other than Program, Verify and Read match no case, so the device
            // is not touched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    if (!PasswordProtectionModeEnabled())
                    {
                        // Writes only when a non-default password is configured and the register
                        // still reads all 0xFF. If the register already holds another value, the
                        // write is skipped and the verify below fails unless the configured
                        // password matches it.
                        if (!Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {
                            // Bytes go out in reverse order, mirroring ReadPasswordRegister, which
                            // reverses what it reads. For example, Password 01 02 … 08 is sent as
                            // 08 07 … 01 and comes back as 01 02 … 08.
                            byte[] buf = Password.Reverse().ToArray();
                            SQspiCommandParameters pass_reg_write = new SQspiCommandParameters("Write Password Register", _writePassRegCommand, 1, 1, 1, 4, 0, 0, 5, 6, 0xFE, 0x00, 0xFF);
                            spiApiResponse resp = _api.WriteCmdFifoData(pass_reg_write, 0, buf, true, true);
                            if (resp.Fail)
                                throw new ViperException(ErrorCodes.DeviceConfigError, $"Failed to write Password Register: 0x{resp.ResponseValue} - {resp.ResponseString}");
                        }
                        // Runs after a write and also when the write was skipped, so a mismatching
                        // device value always ends Program with an exception.
                        VerifyPasswordRegister();
                    }
                    break;

                case JobOperation.Verify:
                    if (!PasswordProtectionModeEnabled())
                        VerifyPasswordRegister();
                    break;

                case JobOperation.Read:
                    if (!PasswordProtectionModeEnabled())
                    {
                        var pass_value = ReadPasswordRegister();
                        Logger.Info(_api.CreateStringFromBuffer("Read - Password Register: ", pass_value));
                        // Replaces the configured Password with the device value, so a later
                        // Validate copies that value into _parms.Ref.Password.
                        Password = pass_value;
                    }
                    break;
            }
        }

        /// <summary>
        /// SequenceEqual compares length and every byte. Both values in the message are shown in
        /// the order Password holds them.
        /// </summary>
        private void VerifyPasswordRegister()
        {
            var readback = ReadPasswordRegister();
            Logger.Info(_api.CreateStringFromBuffer("Password Register value from device: ", readback));

            if (!Password.SequenceEqual(readback))
                throw new ViperException(ErrorCodes.DeviceWriteError, string.Format("Verify Password Register - Bit:[64-0] - " + _api.CreateStringFromBuffer("Expected: 0x", Password) + " - " + _api.CreateStringFromBuffer("Actual:0x", readback)));
        }

        /// <summary>
        /// Reads 8 bytes with command 0x27 and reverses them into the order Password uses. A failed
        /// read throws DeviceReadError instead of returning data.
        /// </summary>
        private byte[] ReadPasswordRegister()
        {
            SQspiCommandParameters pass_reg_read = new SQspiCommandParameters("Read Password Register",
                                                                _readPassRegCommand, 1, 1, 1,
                                                                4, 0, 8);
            byte[] readback;
            spiApiResponse resp = _api.ReadDataFifo(pass_reg_read, 0, 1, 8, out readback);

            if (resp.Fail)
                    throw new ViperException(
                        ErrorCodes.DeviceReadError,
                        $"Read Password Register Error - !!! Unable to read register: {resp.ResponseValue}");

            return readback.Reverse().ToArray();
        }

        /// <summary>
        /// Reads one byte of the lock register with command 0x2D; a failed read throws
        /// DeviceReadError.
        /// </summary>
        private bool PasswordProtectionModeEnabled()
        {
            SQspiCommandParameters lock_reg_read = new SQspiCommandParameters("Read Lock Register",
                                                                _readLockRegCommand, 1, 1, 1,
                                                                0, 0, 0);
            byte[] readback;
            spiApiResponse resp = _api.ReadDataFifo(lock_reg_read, 0, 1, 1, out readback);

            if (resp.Fail)
                throw new ViperException(
                    ErrorCodes.DeviceReadError,
                    $"Read Lock Register Error - !!! Unable to read register: {resp.ResponseValue}");

            // OR with 251 (0xFB) sets every bit except bit 2, so the result equals 251 only when
            // bit 2 of the read byte is 0. For example, 0xFB or 0xBB give true and 0xFF gives
            // false.
            return (readback[0] | 251) == 251;
        }

        /// <summary>
        /// When Password is not 8 bytes, adds error 200 and returns true. Otherwise it copies
        /// Password into _parms.Ref.Password and returns false. A null Password throws on the
        /// Length check.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(200,
                    string.Format("Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {0}", Password.Length)));
                return true;
            }
            _parms.Ref.Password = this.Password;
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Writes, verifies or logs the device's lock register byte according to _parms.JobOperation.
    /// It uses the LockRegisterProtectionValue chosen in LockRegister as both the value to write
    /// and the value expected back.
    /// </summary>
    [Serializable]
    class AlgoMx66X45GPpmLockRegisterSpblkdn : IRun
    {
        private AlgoFpgaApiv04 _api;
        private AlgoMx66X45GAlgorithmSettings _parms;

        public bool Optional { get { return true; } }
        public string Name { get { return "Security Settings"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        /// <summary>
        /// Defaults to DefaultSolidProtection (0xFF). With that choice, Program skips the write and
        /// only verifies.
        /// </summary>
        [Configurable("Lock Register Selection",ConfigurationAccess.Admin, "See Notes for more info... ")]
        [DependentConfigurableAttribute("Write Protection Select (0x80)", Condition.Equal, true)]
        public LockRegisterProtectionValue LockRegister { get; set; }

        private byte _readLockRegCommand = 0x2D;

        public AlgoMx66X45GPpmLockRegisterSpblkdn(AlgoFpgaApiv04 api, AlgoMx66X45GAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
            LockRegister = LockRegisterProtectionValue.DefaultSolidProtection;
        }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    
                    // only program if register is not already set
                    if (LockRegister != LockRegisterProtectionValue.DefaultSolidProtection)
                    {
                        // Command 0x2C carries one data byte, the numeric value of LockRegister.
                        SQspiCommandParameters lock_reg_write = new SQspiCommandParameters("Write Lock Register", 0x2C, 1, 1, 1, 0, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                        spiApiResponse resp = _api.WriteCmdFifoData(lock_reg_write, 0, new byte[] { (byte)LockRegister }, true, true);
                        if (resp.Fail)
                            throw new ViperException(ErrorCodes.DeviceConfigError, $"Failed to write Lock Register - Status:0x{resp.ResponseValue:X8} - {resp.ResponseString}");
                    }

                    // Runs whether or not a write happened. So Program with the default choice
                    // still fails if the device does not read 0xFF.
                    VerifyLockRegister();
                    break;

                case JobOperation.Verify:
                    VerifyLockRegister();
                    break;

                case JobOperation.Read:
                    SQspiCommandParameters cmd = new SQspiCommandParameters("Read Lock Register",
                                                                _readLockRegCommand, 1, 1, 1,
                                                                0, 0, 0);
                    byte[] readback;
                    spiApiResponse response = _api.ReadDataFifo(cmd, 0, 1, 1, out readback);

                    if (response.Fail)
                    {
                        throw new ViperException(
                            ErrorCodes.DeviceReadError,
                            "Read from Lock Register Error - !!!");
                    }
                    // Read only logs the byte; unlike the password class, nothing is stored back
                    // into LockRegister.
                    Logger.Info($"Read - Lock Register: {readback[0]:X2}");
                    break;
            }
        }

        private void VerifyLockRegister()
        {
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Lock Register",
                                                            _readLockRegCommand, 1, 1, 1,
                                                            0, 0, 0);
            byte[] readback;
            spiApiResponse response = _api.ReadDataFifo(cmd, 0, 1, 1, out readback);

            if (response.Fail)
            {
                throw new ViperException(
                    ErrorCodes.DeviceReadError,
                    "Read from Lock Register Error - !!!");
            }

            Logger.Info($"Lock Register value from device: {readback[0]:X2}");

            // A bit in read back will be returned as a 1 when there is no programmed ability. 
            if ((readback[0] | 64) == (byte)LockRegisterProtectionValue.PasswordProtectionMode)
            {
                if ((byte)LockRegister != (readback[0] | 64))
                    throw new ViperException(
                        ErrorCodes.DeviceWriteError,
                        $"Verify Lock Register - Bit:[7-0] - Expected:0x{(byte)LockRegister:X2} - Actual:0x{(readback[0] | 64):X2}");
            }
            else if ((byte)LockRegister != readback[0])
                throw new ViperException(
                        ErrorCodes.DeviceWriteError,
                        $"Verify Lock Register - Bit:[7-0] - Expected:0x{(byte)LockRegister:X2} - Actual:0x{readback[0]:X2}");
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each value is a whole lock register byte. 0xFF leaves all bits set, LockDownSpb clears
        /// bit 6 (0x40), and PasswordProtectionMode clears bit 2 (0x04), the bit
        /// PasswordProtectionModeEnabled tests.
        /// </summary>
        public enum LockRegisterProtectionValue
        {
            [Description("0xFF: Default Solid Protection Mode (default)")]
            DefaultSolidProtection = 0xFF,
            [Description("0xBF: Lock Down Solid Protection Bits")]
            LockDownSpb = 0xBF,
            [Description("0xFB: Select Password Protection Mode")]
            PasswordProtectionMode = 0xFB
        }
    }
}
