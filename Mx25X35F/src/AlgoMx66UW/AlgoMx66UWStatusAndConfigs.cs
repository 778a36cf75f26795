/*
 * Programs, verifies or reports the device's Status Register and Configuration Registers 1 and 2,
 * with the branch chosen by _parms.JobOperation. The configurable properties (status byte,
 * bottom-protection bit, parity checking, start-up mode) are the inputs. Program writes the status
 * and Configuration Register 1 bytes, reads Configuration Register 2 to refuse changes the device
 * can no longer accept, then writes it and reads everything back. Verify only rebuilds the
 * expected Configuration Register 2 byte before running the same read-back checks, and Read just
 * logs the three registers. _ConfigRegister2 carries the expected byte from Run to
 * VerifyConfigurationRegister2.
 */
using AlgoCaltatraMx25;
using AlgoApi;
using System;
using System.Linq;
using AlbeRo.Viper.DriverInterface;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;
using System.Collections.ObjectModel;
using AlgoFoundation;
using ViperExceptions;
using AlgoDioBase;
using System.ComponentModel;

namespace Mx25X35F.AlgoMx66UW
{
    /// <summary>
    /// Configured through the Configurable properties. Validate checks StatusReg and copies it into
    /// the shared settings, and Run reads all the properties as they stand when it executes.
    /// </summary>
    [Serializable]
    public class AlgoMx66UWStatusAndConfigs : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _apiV04;
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// Each value is the whole Configuration Register 2 byte written for that mode, not the
        /// number shown in its Description. Only the low two bits differ (11, 10, 01), and the Read
        /// branch maps these to SPI, STR OPI and DTR OPI.
        /// </summary>
        public enum ConfigRegister2ModeValue
        {
            [Description("0x00: SPI Mode (default)")]
            DefaultDeviceMode = 0xFF,
            [Description("0x01: STR OPI")]
            StrOpiDeviceMode = 0xFE,
            [Description("0x02: DTR OPI")]
            DtrOpiDeviceMode = 0xFD
        }
        /// <summary>
        /// Expected Configuration Register 2 byte, shared between Run and
        /// VerifyConfigurationRegister2. Run sets it in Program and Verify before the comparison.
        /// It starts at 0xFF, with every bit set.
        /// </summary>
        private byte _ConfigRegister2 = 0xFF;

        public bool Optional { get => true; }

        public string Name { get => "Device Register Setup"; }

        public bool ModifiesDevice { get => true; }

        public bool RunSerial { get => false; }

        public bool Enabled { get; set; }
        /// <summary>
        /// May only use bits inside _parms.StatusRegisterMask, which Validate enforces. Program
        /// writes it unchanged, and verification compares it with the masked device value.
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)",
            ConfigurationAccess.ReadWrite,
            "See Notes for more info... ")]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Becomes 0x08 (bit 3) in the second byte of the status write, with every other bit of
        /// that byte written as 0. Verification compares it against bit 3 of Configuration Register
        /// 1 only.
        /// </summary>
        [Configurable("Configuration Register 1 [3] TB Bit Enable Bottom Protection (OTP)",
            ConfigurationAccess.ReadWrite,
            "See Notes for more info... ", ConfigurationPresentation.CheckBox)]
        public bool ToggleProtection { get; set; }

        /// <summary>
        /// When true, bit 3 of the Configuration Register 2 byte is cleared with AND 0xF7; a clear
        /// bit 3 is what the Read branch reports as Enabled. Program refuses false when the device
        /// already has bit 3 clear.
        /// </summary>
        [Configurable("Configuration Register 2 [3] CRCEN# Enable Parity Checking (OTP)",
            ConfigurationAccess.ReadWrite,
            "See Notes for more info... ", ConfigurationPresentation.CheckBox)]
        public bool EnableParityChecking { get; set; }


        /// <summary>
        /// Any value other than DefaultDeviceMode makes Program write that mode's byte and first
        /// checks that the device has not already been set to a different mode.
        /// </summary>
        [Configurable("Device Mode at Startup (OTP)",
            ConfigurationAccess.ReadWrite,
            "See Notes for more info... ", ConfigurationPresentation.Enumeration)]
        public ConfigRegister2ModeValue DeviceMode { get; set; }

        /// <summary>
        /// Starts in the default mode so the expected byte stays 0xFF unless a mode is chosen;
        /// StatusReg, ToggleProtection and EnableParityChecking start at 0 and false.
        /// </summary>
        public AlgoMx66UWStatusAndConfigs(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;
            Enabled = true;
            DeviceMode = ConfigRegister2ModeValue.DefaultDeviceMode;
        }

        /// <summary>
        /// Only Program writes to the device. Verify and Read only read, and any other JobOperation
        /// falls to default and does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:

                    // Instruction 0x01 in single-line mode with no address bytes. Its two data
                    // bytes are the Status Register value followed by the Configuration Register 1
                    // value.
                    SQspiCommandParameters cpWrite = new SQspiCommandParameters("Write Status and Configuration Registers",
                        0x01, 1, 1, 1, 0, 0, 0,
                        5, 6, 0xFE, 0x00, 0xFF
                    );
                    // For example, StatusReg 0x3C with ToggleProtection true sends 3C 08; with
                    // ToggleProtection false it sends 3C 00.
                    byte[] regVal = new byte[2] { StatusReg, (byte)(ToggleProtection ? 0x8 : 0x0) };
                    var rsp = _apiV04.WriteCmdFifoData(cpWrite, 0x00,
                              regVal, true, true);
                    if (rsp.Fail)
                    {
                        throw new ViperException(ErrorCodes.I2cErrInCommandFifoExecution, "Write Status Register Error !!!"
                                                       + " - Value: " + rsp.ResponseString);
                    }


                    // Configuration Register 2 is read before it is written so that the checks
                    // below can compare the request with what the device already holds. It sits at
                    // the four-byte address 0x40000000.
                    SQspiCommandParameters cpReadConfig = new SQspiCommandParameters("Read Configuration Register 2",
                    0x71, 1, 1, 1, 4, 0, 0);
                    byte[] readConfigReg = new byte[1];
                    rsp = _apiV04.ReadDataFifo(cpReadConfig, 0x40000000, 1, 1,
                                                   out readConfigReg);
                    if (rsp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadError, "Read Configuration Register 2 Error !!!"
                                                       + " - Value: " + rsp.ResponseString);
                    }

                    // Reset on each Program run so that a value from an earlier run does not carry
                    // over.
                    _ConfigRegister2 = 0xFF;
                    if (DeviceMode != ConfigRegister2ModeValue.DefaultDeviceMode)
                    {
                        // Rejects a mode only when the device's low bits are no longer 11 and
                        // differ from the requested mode's bits; asking for the mode the device
                        // already has is allowed. For example, a device reading 0xFE (10) with
                        // DeviceMode 0xFD (01) throws here.
                        if (((readConfigReg[0] & 0x03) != 0x03)
                            && ((readConfigReg[0] & 0x03) != ((byte)DeviceMode & 0x03)))
                        {
                            throw new ViperException(ErrorCodes.InvalidArgument, "Device Program Mode Error !!!"
                                                       + " - Device default mode already changed from SPI. Device default mode: "
                                                       + (((readConfigReg[0] & 0x03) == 0x02) ? "STR OPI" : "DTR OPI"));
                        }
                        _ConfigRegister2 = (byte)DeviceMode;
                    }
                    // A clear bit 3 means parity checking is already on. Program continues only if
                    // EnableParityChecking asks for it too, while turning parity on when it is off
                    // is allowed.
                    if (!EnableParityChecking && ((readConfigReg[0] & 0x08) == 0x00))
                    {
                        throw new ViperException(ErrorCodes.InvalidArgument, "Device Program Mode Error !!!"
                                                       + " - Device Parity checking (OTP) is already enabled.");
                    }
                    // For example, StrOpiDeviceMode with parity gives 0xFE & 0xF7 = 0xF6.
                    if (EnableParityChecking == true)
                        _ConfigRegister2 &= 0xF7;

                    // Instruction 0x72 at the same address as the read; the single data byte is
                    // the fully built _ConfigRegister2.
                    SQspiCommandParameters cpWriteConfig = new SQspiCommandParameters("Write Configuration Register 2",
                    0x72, 1, 1, 1, 4, 0, 0,
                    5, 6, 0xFE, 0x00, 0xFF
                    );
                    rsp = _apiV04.WriteCmdFifoData(cpWriteConfig, 0x40000000,
                              new byte[1] { _ConfigRegister2 }, true, true);

                    if (rsp.Fail)
                    {
                        throw new ViperException(ErrorCodes.I2cErrInCommandFifoExecution, "Write Configuration Register 2 Error !!!"
                                                       + " - Value: " + rsp.ResponseString);
                    }

                    // Verify the changes prior to Device Reset
                    VerifyStatusAndConfig();

                    // Compares the whole byte, so any bit the device reports differently from
                    // _ConfigRegister2 fails here, not only the mode and parity bits.
                    VerifyConfigurationRegister2();


                    break;
                case JobOperation.Verify:

                    // Builds the expected value the same way Program does, but starting from
                    // DeviceMode even when it is the default. For example, default mode with
                    // parity gives 0xFF & 0xF7 = 0xF7.
                    _ConfigRegister2 = (byte)DeviceMode;


                    // For example, DtrOpiDeviceMode without parity stays 0xFD & 0xFF = 0xFD.
                    _ConfigRegister2 &= (byte)(EnableParityChecking ? 0xF7 : 0xFF);

                    // Verify the changes prior to Device Reset
                    VerifyStatusAndConfig();


                    // Verify writes nothing, so a device whose registers differ from the
                    // properties fails here with VerifyError.
                    VerifyConfigurationRegister2();



                    break;
                // Reads and logs the registers without comparing them to the properties, so only
                // failed transfers throw in this branch.
                case JobOperation.Read:
                    SQspiCommandParameters cpReadStatus = new SQspiCommandParameters("Read Status Register",
                        0x05, 1, 1, 1, 0, 0, 0);
                    byte[] readStatusReg = new byte[1];
                    // rsp is the variable declared in the Program section. All sections of a
                    // switch share one scope, so it is reused here without a new declaration;
                    // wrapping sections in their own braces would break this.
                    rsp = _apiV04.ReadDataFifo(cpReadStatus, 0x00, 1, 1,
                                                   out readStatusReg);
                    if (rsp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadError, "Read Status Register Error !!!"
                                                       + " - Value: " + rsp.ResponseString);
                    }
                    Logger.Info($"Read - Status Register: {readStatusReg[0]:X2}");

                    //Configuration Register 1
                    SQspiCommandParameters cpReadConfiug = new SQspiCommandParameters("Read Configuration Register 1",
                    0x15, 1, 1, 1, 0, 0, 0);
                    byte[] readConfigReg1 = new byte[1];
                    rsp = _apiV04.ReadDataFifo(cpReadConfiug, 0x00, 1, 1,
                                                   out readConfigReg1);
                    if (rsp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadError, "Read Configuration Register Error !!!"
                                                       + " - Value: " + rsp.ResponseString);
                    }
                    Logger.Info($"Read - Configuration Register: {readConfigReg1[0]:X2}");


                    //Configuration Register 2 - Address 0x40000000
                    //Configuration Register 2 Data
                    SQspiCommandParameters cpReadConfig2 = new SQspiCommandParameters("Read Configuration Register 2",
                    0x71, 1, 1, 1, 4, 0, 0
                    );
                    byte[] readConfigReg2 = new byte[1];
                    rsp = _apiV04.ReadDataFifo(cpReadConfig2, 0x40000000, 1, 1,
                                                   out readConfigReg2);
                    if (rsp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadError, "Read Configuration Register 2 Error !!!"
                                                       + " - Value: " + rsp.ResponseString);
                    }
                    // Stays empty when the low two bits are 00, which none of the cases match.
                    string ModeValue = "";

                    switch (readConfigReg2[0] & 0x03)
                    {
                        case 0x03:
                            ModeValue = "SPI";
                            break;
                        case 0x02:
                            ModeValue = "STR OPI";
                            break;
                        case 0x01:
                            ModeValue = "DTR OPI";
                            break;
                    }



                    Logger.Info($"Read - Configuration Register 2 at address 0x40000000: {readConfigReg2[0]:X2}");
                    Logger.Info("Read - Default Device Mode: " + ModeValue);
                    // Reported as Enabled when bit 3 is clear, the same polarity Program uses when
                    // it ANDs with 0xF7.
                    Logger.Info("Read - Parity Checking: " + (((readConfigReg2[0] & 0x08) == 0x00) ? "Enabled" : "Disabled"));
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Checks the Status Register under _parms.StatusRegisterMask and only bit 3 of
        /// Configuration Register 1, so the other bits of that register are not compared. It throws
        /// ReadError for a failed transfer and VerifyError for a mismatch, and logs the raw byte on
        /// success.
        /// </summary>
        private void VerifyStatusAndConfig()
        {
            SQspiCommandParameters cpReadStatus = new SQspiCommandParameters("Read Status Register",
                        0x05, 1, 1, 1, 0, 0, 0);
            byte[] readStatusReg = new byte[1];
            var rsp = _apiV04.ReadDataFifo(cpReadStatus, 0x00, 1, 1,
                                           out readStatusReg);
            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ReadError, "Read Status Register Error !!!"
                                               + " - Value: " + rsp.ResponseString);
            }

            // Device bits outside the mask are ignored. For example, with mask 0x3C, a device byte
            // of 0x3E and StatusReg 0x3C, 0x3E & 0x3C = 0x3C, so the check passes. A StatusReg
            // with bits outside the mask could never match, which is why Validate rejects it.
            if ((readStatusReg[0] & _parms.StatusRegisterMask) != StatusReg)
            {
                throw new ViperException(ErrorCodes.VerifyError, "Status Register Verify Error !!!"
                                               + $" - Expected: 0x{StatusReg:X2}"
                                               + $" Actual: 0x{(readStatusReg[0] & _parms.StatusRegisterMask):X2}");
            }
            else
            {
                Logger.Info(_apiV04.CreateStringFromBuffer("Status Register value from device: ",
                             readStatusReg));
            }

            SQspiCommandParameters cpReadConfiug = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 1, 1, 0, 0, 0);
            byte[] readConfigReg = new byte[1];
            rsp = _apiV04.ReadDataFifo(cpReadConfiug, 0x00, 1, 1,
                                           out readConfigReg);

            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ReadError, "Read Configuration Register Error !!!"
                                               + " - Value: " + rsp.ResponseString);
            }
            byte verifyToggleProtectionBit = (byte)(ToggleProtection ? 8 : 0);
            // For example, ToggleProtection true expects 0x08, and a device byte of 0x0A gives
            // 0x0A & 0x08 = 0x08, which passes.
            if ((readConfigReg[0] & 0x08) != verifyToggleProtectionBit)
            {
                throw new ViperException(ErrorCodes.VerifyError, "Configuration Register Verify Error !!!"
                                               + $" - Expected: 0x{verifyToggleProtectionBit:X2}"
                                               + $" Actual: 0x{(readConfigReg[0] & 0x08):X2}");
            }
            else
            {
                Logger.Info(_apiV04.CreateStringFromBuffer("Configuration Register value from device: ",
                     readConfigReg));
            }
        }
        /// <summary>
        /// Reads Configuration Register 2 and compares all eight bits with _ConfigRegister2, so the
        /// result depends on Run having set that field first. Both Program and Verify call it.
        /// </summary>
        private void VerifyConfigurationRegister2()
        {
            //Configuration Register 2 - Address 0x40000000
            //Configuration Register 2 Data
            SQspiCommandParameters cpReadConfig = new SQspiCommandParameters("Read Configuration Register 2",
            0x71, 1, 1, 1, 4, 0, 0
            );
            byte[] readConfigReg2 = new byte[1];
            var rsp = _apiV04.ReadDataFifo(cpReadConfig, 0x40000000, 1, 1,
                                           out readConfigReg2);
            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.ReadError, "Read Configuration Register 2 Error !!!"
                                               + " - Value: " + rsp.ResponseString);
            }
            if ((readConfigReg2[0] != _ConfigRegister2))
            {
                throw new ViperException(ErrorCodes.VerifyError, "Device Verify Mode Error !!!"
                                               + $" - Expected: 0x{_ConfigRegister2:X2}"
                                               + $" Actual: 0x{(readConfigReg2[0]):X2}");
            }
            else
            {
                Logger.Info(_apiV04.CreateStringFromBuffer("Configuration Register 2 at address 0x40000000 value from device: ",
                                readConfigReg2));
            }
        }


        #region Required methods for IDriver

        /// <summary>
        /// Adds error 200 when StatusReg has a bit outside the mask. For example, with mask 0x3C
        /// and StatusReg 0x40, 0x40 | 0x3C = 0x7C, which differs from 0x3C. Returns true when an
        /// error was added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasErrors = false;
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                hasErrors = true;
            }

            // StatusReg is copied into the shared settings even when the check above failed.
            _parms.StatusRegisterValue = StatusReg;
            return hasErrors;
        }

        /// <summary>
        /// Virtual so a subclass can add checks; here it always reports no errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            bool hasErrors = false;

            return hasErrors;
        }

        /// <summary>
        /// GetData, PutData, Get and Put return null for any input; Run does not call them.
        /// </summary>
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

        #endregion
    }
}
