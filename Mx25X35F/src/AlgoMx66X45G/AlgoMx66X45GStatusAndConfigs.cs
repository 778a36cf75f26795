using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoCaltatraMx25;
using AlgoApi;
using AlbeRo.Logger;
using AlgoFoundation;
using AlgoDioBase;

namespace Mx25X35F.AlgoMx66X45G
{
    /// <summary>
    /// Job step that writes the status register, the configuration register bit 3 and configuration
    /// register 2 on Program, verifies them on Verify and logs them on Read. Configuration register
    /// 2 holds one-time settings, so Program refuses to run if the device already holds a different
    /// mode or has parity checking enabled.
    /// </summary>
    [Serializable]
    public class AlgoMx66X45GStatusAndConfigs : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each enum value is the byte written to configuration register 2, so only its low two
        /// bits vary (0xFF, 0xFE, 0xFD). The descriptions show a different numbering than the
        /// stored values.
        /// </summary>
        public enum ConfigRegister2ModeValue
        {
            [Description("0x00: SPI Mode (default)")]
            DefaultDeviceMode = 0xFF,
            [Description("0x01: STR OPI")]
            StrOpiDeviceMode = 0xFE,
            [Description("0x02: DTR OPI")]
            DtrOpiDeviceMode = 0xFD
        };

        #region Algo interface
        private IAlgoFpgaV04 _apiV04;                       // instance of the V04 api
        private AlgoMx66X45GAlgorithmSettings _parms;

        /// <summary>
        /// Optional bool
        /// </summary>
        public bool Optional { get { return true; } }
        /// <summary>
        /// Name required for Algo interface
        /// </summary>
        public string Name { get { return "Device Register Setup"; } }
        /// <summary>
        /// Modifies device bool
        /// </summary>
        public bool ModifiesDevice { get { return true; } }
        /// <summary>
        /// Run Serial bool
        /// </summary>
        public bool RunSerial { get { return false; } }
        /// <summary>
        /// Enabled bool
        /// </summary>
        public bool Enabled { get; set; }

        #endregion

        //----------------- user parameters for configuration algo ------------------- //

        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.SessionOperator, "See Notes for more info... ",
            ConfigurationPresentation.HexadecimalValue)]
        public byte StatusReg { get; set; }

        [Configurable("TB Bit Enable Bottom Protection (OTP)", ConfigurationAccess.SessionOperator, "See Notes for more info... ",
             ConfigurationPresentation.CheckBox)]
        public bool ToggleProtection { get; set; }

        [Configurable("Enable Parity Checking (OTP)", ConfigurationAccess.SessionOperator, "See Notes for more info... ",
             ConfigurationPresentation.CheckBox)]
        public bool EnableParityChecking { get; set; }

        [Configurable("Device Mode at Startup (OTP)", ConfigurationAccess.SessionOperator, "See Notes for more info... ",
            ConfigurationPresentation.Dropdown)]
        public ConfigRegister2ModeValue DeviceMode { get; set; }

        /// <summary>
        /// Expected configuration register 2 byte. It starts with all bits set, and each selected
        /// option clears bits from it. For example, DTR OPI with parity gives 0xFD &amp; 0xF7 =
        /// 0xF5.
        /// </summary>
        private byte _ConfigRegister2 = 0xFF;

        //------------------- ALGO PRIVATE METHODS ----------------- //

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        public AlgoMx66X45GStatusAndConfigs(IAlgoFpgaV04 api, AlgoMx66X45GAlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;
            // default configurable interface settings
            Enabled = true;                                 // this algo is always active

            // The default mode leaves _ConfigRegister2 at 0xFF on Program, so the startup mode
            // bits are not changed.
            DeviceMode = ConfigRegister2ModeValue.DefaultDeviceMode;
        }// END constructor

        /// <summary>
        /// Write, verify or report the device registers for the current job operation
        /// </summary>
        public void Run()
        {
            // Operations other than Program, Verify and Read do nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        //============ write Status and Configuration Registers ============//
                        // The Status Register value is expected to be formated properly before this call
                        var CommandParamsStatusReg = new SQspiCommandParameters("Write Status and Configuration Registers", 
                            0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFE, 0x00, 0xFF);

                        // link the Status Register value with Reg2 for writing
                        var RegisterData = new byte[2]
                        {
                            StatusReg,
                            (ToggleProtection? (byte)0x08 : (byte)0x00)
                        };

                        // Two bytes go out in one command. The first is the status register and
                        // the second is the configuration register, whose bit 3 is set only when
                        // ToggleProtection is true.
                        spiApiResponse resp = _apiV04.WriteCmdFifoData(CommandParamsStatusReg, 0, RegisterData, true, true);
                        if (resp.Fail)
                            throw new ViperException(ErrorCodes.InvalidParameter, "Write Status Register Error !!! - Value: " + resp.ResponseString);

                        // ============ write Configuration Register 2 ============//
                        // read Configuration Register 2 to verify the current mode
                        var CommandParamsConfigReg2 = new SQspiCommandParameters("Read Configuration Register 2", 
                            0x71, 0x1, 0x1, 0x1, 0x4);

                        byte[] respData;
                        resp = _apiV04.ReadDataFifo(CommandParamsConfigReg2, 0x40000000, 1, 1, out respData);
                        if (resp.Fail)
                            throw new ViperException(ErrorCodes.NotSupported, "Read Configuration Register 2 Error !!! - Value: " + resp.ResponseString);

                        // validate the parameter DeviceMode with Configuration Register 2
                        _ConfigRegister2 = 0xFF;
                        if (DeviceMode != ConfigRegister2ModeValue.DefaultDeviceMode)
                        {
                            // A selected mode is accepted only if the device still reads the
                            // default (low bits 0b11) or already holds the same mode. Because the
                            // bits are one-time, a device that has already left SPI cannot be set
                            // to another mode.
                            if ((respData[0] & 0x3) != 0x3  // The value read must be the default SPI mode -
                                && (respData[0] & 0x03) != ((byte)DeviceMode & 0x3)) // the device mode selected previously or to be programmed
                            {
                                // Only low bits 0b10 and 0b01 reach this point. The message treats
                                // 0b10 as STR OPI and anything else as DTR OPI.
                                throw new ViperException(ErrorCodes.FileNotLoaded, 
                                    "Device Program Mode Error !!! - Device default mode already changed from SPI. " +
                                    "Device default mode: " + (((respData[0] & 0x3) == 0x2) ? "STR OPI" : "DTR OPI"));
                            }

                            // This is set only when the mode check passes, so the byte written
                            // below never conflicts with the mode already stored.
                            _ConfigRegister2 = (byte)DeviceMode;
                        }

                        // validate the parameter Parity Checking
                        if (!EnableParityChecking)
                        {
                            // A cleared bit 3 means parity is already enabled. The device cannot
                            // return to disabled, so a request to leave parity off cannot be met.
                            if (((respData[0] & 0x08) == 0x00))
                            {
                                throw new ViperException(ErrorCodes.FileNotLoaded,
                                    "Device Program Mode Error !!! - Device Parity checking (OTP) is already enabled."); 
                            }
                        }
                        else
                        {
                            // Parity is enabled by clearing bit 3. Writing the bit as set when it
                            // is already cleared would not turn parity off, which is why the
                            // branch above rejects that case.
                            _ConfigRegister2 &= 0b11110111;                   // clear bit 3 to enable parity checking
                        }

                        // write Configuration Register 2
                        CommandParamsConfigReg2 = new SQspiCommandParameters("Write Configuration Register 2", 
                            0x72, 0x1, 0x1, 0x1, 0x4, 0x0, 0x0, 0x05, 0x06, 0xFE, 0x00, 0xFF);
                        resp = _apiV04.WriteCmdFifoData(CommandParamsConfigReg2, 0x40000000, new byte[1] { _ConfigRegister2 }, true, true);
                        if (resp.Fail)
                            throw new ViperException(ErrorCodes.InvalidParameter, "Write Configuration Register 2 Error !!! - Value: " + resp.ResponseString);

                        // The status and configuration registers are verified before configuration
                        // register 2. Either check throws on the first mismatch.
                        VerifyStatusAndConfig();
                        VerifyConfigurationRegister2();
                    }
                    break;
                case JobOperation.Verify:
                    {
                        // Preset the expected Configuration Register 2 value from the user settings
                        _ConfigRegister2 = (byte)DeviceMode;
                        // This rebuilds the same byte that Program writes, so Verify can verify the
                        // stored settings without writing them again. Parity clears bit 3, for
                        // example 0xFF becomes 0xF7.
                        _ConfigRegister2 &= (byte)(EnableParityChecking ? 0b11110111 : 0xFF);

                        VerifyStatusAndConfig();
                        VerifyConfigurationRegister2();
                    }
                    break;
                case JobOperation.Read:
                    {
                        // Read Status Register - 0x5
                        var CommandParamsStatusReg = new SQspiCommandParameters("Read Status Register", 0x05, 1, 1, 1);
                        spiApiResponse resp;
                        // This local StatusReg hides the StatusReg property inside this block
                        // only.
                        resp = _apiV04.ReadDataFifo(CommandParamsStatusReg, 0, 1, 1, out byte[] StatusReg);
                        if (resp.Fail)
                            throw new ViperException(ErrorCodes.NotSupported, "Read Status Register Error !!! - Value: " + resp.ResponseString);

                        Logger.Info($"Read - Status Register: {StatusReg[0]:X2}");

                        // Read Configuration Register - 0x15
                        var CommandParamsConfigReg = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 1, 1);
                        resp = _apiV04.ReadDataFifo(CommandParamsConfigReg, 0, 1, 1, out byte[] ConfigReg);
                        if (resp.Fail)
                            throw new ViperException(ErrorCodes.NotSupported, "Read Configuration Register Error !!! - Value: " + resp.ResponseString);

                        Logger.Info($"Read - Configuration Register: {ConfigReg[0]:X2}");

                        // Read Configuration Register 2 (OTP default Mode) - 0x71, 0x40000000
                        var CommandParamsConfigReg2 = new SQspiCommandParameters("Read Configuration Register 2", 0x71, 0x1, 0x1, 0x1, 0x4);
                        resp = _apiV04.ReadDataFifo(CommandParamsConfigReg2, 0x40000000, 1, 1, out byte[] ConfigReg2);
                        if (resp.Fail)
                            throw new ViperException(ErrorCodes.NotSupported, "Read Configuration Register 2 Error !!! - Value: " + resp.ResponseString);

                        string sMode = "";
                        // Only the low two bits encode the mode. A value of 0b00 gives an empty
                        // mode name in the log.
                        switch (ConfigReg2[0] & 0x3)
                        {
                            case 0x3: sMode = "SPI"; break;
                            case 0x2: sMode = "STR OPI"; break;
                            case 0x1: sMode = "DTR OPI"; break;
                            default:
                                break;
                        }
                        Logger.Info($"Read - Configuration Register 2 at address 0x40000000: {ConfigReg2[0]:X2}");
                        Logger.Info($"Read - Default Device Mode: {sMode}");
                        Logger.Info($"Read - Parity Checking: {(((ConfigReg2[0] & 0x08) == 0) ? "Enabled" : "Disabled")}");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Verify the results of Status Register
        /// </summary>
        /// <returns></returns>
        private void VerifyStatusAndConfig()
        {
            var CommandParamsStatusReg = new SQspiCommandParameters("Read Status Register", 0x05, 1, 1, 1);
            spiApiResponse resp;
            resp = _apiV04.ReadDataFifo(CommandParamsStatusReg, 0, 1, 1, out byte[] ActualStatusRegValue);

            if (resp.Fail)
                throw new ViperException(ErrorCodes.NotSupported, "Read Status Register Error !!! - Value: " + resp.ResponseString);

            // Bits outside StatusRegisterMask are ignored. Validate already rejects a StatusReg
            // that has bits outside the mask, so an exact match is possible.
            if ((byte)(ActualStatusRegValue[0] & _parms.StatusRegisterMask) != StatusReg)
                throw new ViperException(ErrorCodes.VerificationFailure, $"Status Register Verify Error !!! - Expected: 0x{StatusReg:X2} " +
                    $"Actual: 0x{(byte)(ActualStatusRegValue[0] & _parms.StatusRegisterMask):X2}");

            Logger.Info(_apiV04.CreateStringFromBuffer("Status Register value from device: ", ActualStatusRegValue));

            var CommandParamsConfigReg = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 1, 1);
            resp = _apiV04.ReadDataFifo(CommandParamsConfigReg, 0, 1, 1, out byte[] ActualConfigRegValue);

            if (resp.Fail)
                throw new ViperException(ErrorCodes.NotSupported, "Read Configuration Register Error !!! - Value: " + resp.ResponseString);

            // Only bit 3 of the configuration register is compared, against the same value written
            // on Program.
            byte UserExpectedConfigRegValue = (byte)(ToggleProtection ? 0x08 : 0x00);

            if ((byte)(ActualConfigRegValue[0] & 0b00001000) != UserExpectedConfigRegValue)
                throw new ViperException(ErrorCodes.VerificationFailure, $"Configuration Register Verify Error !!! - Expected: 0x{UserExpectedConfigRegValue:X2} " +
                    $"Actual: 0x{(byte)(ActualConfigRegValue[0] & 0b00001000):X2}");

            Logger.Info(_apiV04.CreateStringFromBuffer("Configuration Register value from device: ", ActualConfigRegValue));
        }

        /// <summary>
        /// Verify The mode and Parity Checking 
        /// </summary>
        /// <returns></returns>
        private void VerifyConfigurationRegister2()
        {
            var CommandParamsConfigReg2 = new SQspiCommandParameters("Read Configuration Register 2", 0x71, 0x1, 0x1, 0x1, 0x4);
            spiApiResponse resp = _apiV04.ReadDataFifo(CommandParamsConfigReg2, 0x40000000, 1, 1, out byte[] actualValue);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.NotSupported, "Read Configuration Register 2 Error !!! - Value: " + resp.ResponseString);

            // The whole byte is compared, so any reserved bit that does not read back as 1 also
            // fails the check.
            if (actualValue[0] != _ConfigRegister2)
                throw new ViperException(ErrorCodes.VerificationFailure, $"Device Verify Mode Error !!! - Expected: 0x{_ConfigRegister2:X2} Actual: 0x{actualValue[0]:X2}");

            Logger.Info(_apiV04.CreateStringFromBuffer("Configuration Register 2 at address 0x40000000 value from device: ", actualValue));
        }

        /// <summary>
        /// Returns true when there is a fault. StatusRegisterValue is stored in the settings even
        /// when the value is rejected.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool fault = false;

            // verify the user has supplied correct information based on the software range mask
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                fault = true;
            }

            // Configure SPI Status/Control Register Settins
            _parms.StatusRegisterValue = StatusReg;

            return fault;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        { return false; }
        public byte[] GetData(byte[] dat)
        { return null; }
        public byte[] PutData(byte[] dat)
        { return null; }
        public string Get(string msg)
        { return null; }
        public string Put(string cmd)
        { return null; }
    }
}
