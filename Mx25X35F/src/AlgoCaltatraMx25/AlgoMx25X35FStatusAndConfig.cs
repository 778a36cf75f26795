/*
 * Runs one device job step that, depending on the job operation in the shared settings, writes the
 * status and configuration register bytes and then reads them back to check them, only checks
 * them, or reads both into its properties. Validate checks the configured bytes against the
 * usable-bit masks in the settings and against the default bytes given at construction. It also
 * copies the status byte into those settings. The constructor defaults serve both as the starting
 * property values and as bits that must stay set.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;

using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

using ViperExceptions;

namespace AlgoCaltatraMx25
{
    /// <summary>
    /// Status and configuration register step that goes through IAlgoApi (WriteRegister and
    /// ReadSpecialData). AlgoMx66LxG45J uses this class, as its usings sit inside its namespace;
    /// the other drivers use Mx25X35F.AlgoMx25X35FStatusAndConfig.
    /// </summary>
    [Serializable]
    public class AlgoMx25X35FStatusAndConfig : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Kept apart from StatusReg and ConfigurationReg so Validate can still compare against the
        /// construction-time bytes after the properties are edited or overwritten by a Read.
        /// </summary>
        private byte _statusRegisterDefault;
        private byte _configRegisterDefault;
        private IAlgoApi _api;
        private AlgoMx25AlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Device Register Setup"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

      
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.Special, "See Notes for more info... ", ConfigurationPresentation.FormatedString)]
        public byte StatusReg { get; set; }
        
        [Configurable("Configuration Register (Bit: 7-0)", ConfigurationAccess.Special, "See Notes for more info... ", ConfigurationPresentation.FormatedString)]
        public byte ConfigurationReg { get; set; }
        

        /// <summary>
        /// With the default of 0 for either register, no bits are required to stay set, so that
        /// register's "already programmed" check in Validate always passes.
        /// </summary>
        public AlgoMx25X35FStatusAndConfig(IAlgoApi api, AlgoMx25AlgorithmSettings algoParameter, byte defaultStatusReg = 0, byte defaultConfigReg = 0)
        {
            _api = api;
            _parms = algoParameter;

            this.Enabled = true;

            this.StatusReg = defaultStatusReg;
            _statusRegisterDefault = defaultStatusReg;

            this.ConfigurationReg = defaultConfigReg;
            _configRegisterDefault = defaultConfigReg;
        }

        public void Run()
        {
            // Job operations other than Program, Verify and Read fall through the switch and do
            // nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        SQspiCommandParameters regWrCmdParm = new SQspiCommandParameters("Write Registers", 1, 1, 1, 1, 2, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        // Packs both registers into one word with the status byte high, e.g.
                        // StatusReg 0x40 and ConfigurationReg 0x07 give 0x4007, sent as a 2-byte
                        // write.
                        uint value = this.ConfigurationReg + (((uint)this.StatusReg) << 8);
                        spiApiResponse rs = _api.WriteRegister(regWrCmdParm, value, 2);

                        if (rs.Fail)
                        {
                            throw  new ViperException(ErrorCodes.RegisterWriteFailure, String.Format(" Failed to write Status Register - Status:0x{0:X8} - {1}  ", rs.ResponseValue, rs.ResponseString));
                        }

                        // A write that the API reports as successful is still read back at once,
                        // so a device that ignored bits fails with RegisterVerifyFailure rather
                        // than passing silently.
                        VerifyRegister();

                        break;
                    }
                case JobOperation.Verify:
                    {
                        VerifyRegister();                      
                        break;
                    }

                case JobOperation.Read:
                    {
                        {
                            // Read overwrites the properties with the device bytes, so a later
                            // Validate or Verify works from what the device held and not from the
                            // configured values.
                            apiResponseDetails regRd = _api.ReadSpecialData(0x05, 1, 10, SPECIAL_READ_ACCESS.MANAGED);
                            Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", regRd.ResponseData));
                            this.StatusReg = regRd.ResponseData[0];          
                        }

                        {
                            apiResponseDetails regRd = _api.ReadSpecialData(0x15, 1, 10, SPECIAL_READ_ACCESS.MANAGED);
                            Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", regRd.ResponseData));
                            this.ConfigurationReg = regRd.ResponseData[0];
                        }
                        break;
                    }
            }
        }

        private void VerifyRegister()
        {
            {
                apiResponseDetails regRd = _api.ReadSpecialData(0x05, 1, 10, SPECIAL_READ_ACCESS.MANAGED);
                Logger.Info(_api.CreateStringFromBuffer("Status Register values from device: ", regRd.ResponseData));

                // The status byte is compared in full, all eight bits, with no mask applied.
                if (StatusReg != regRd.ResponseData[0])
                {
                    throw new ViperException(ErrorCodes.RegisterVerifyFailure, String.Format("Status Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ",
                                                                                              StatusReg, regRd.ResponseData[0]));
                }
            }
            {
                apiResponseDetails regRd = _api.ReadSpecialData(0x15, 1, 10, SPECIAL_READ_ACCESS.MANAGED);
                Logger.Info(_api.CreateStringFromBuffer("Configuration Register values from device: ", regRd.ResponseData));

                // Only the bits in ConfigurationRegisterMask are compared, e.g. mask 0x07,
                // expected 0x05 and device 0x85 both reduce to 0x05 and pass.
                if ((ConfigurationReg & _parms.ConfigurationRegisterMask) != ((regRd.ResponseData[0] & _parms.ConfigurationRegisterMask)))
                {
                    throw new ViperException(ErrorCodes.RegisterVerifyFailure, String.Format("Configuration Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ",
                                                                                              ConfigurationReg & _parms.ConfigurationRegisterMask, 
                                                                                              regRd.ResponseData[0] & _parms.ConfigurationRegisterMask));
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool anyErrors = false;

            // OR-ing with the mask changes the result only if a bit outside the mask is set, e.g.
            // mask 0x3C and StatusReg 0x41 give 0x7D, which is not 0x3C, so an error is added.
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError((int)(ErrorCodes.InvalidSettings), String.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                                                                                              StatusReg, _parms.StatusRegisterMask)));
                anyErrors = true;
            }

            // Every default bit must remain set in the configured byte, e.g. default 0x02 and
            // StatusReg 0x40 give 0x00, which is not 0x02, so clearing a default bit is reported.
            if ((StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError((int)(ErrorCodes.InvalidSettings), String.Format("Invalid value in Status Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ",
                                                                                              StatusReg, _statusRegisterDefault)));
                anyErrors = true;
            }

            // Same usable-bit test as for the status byte, but reported with its own error code,
            // InvalidConfigurationRegisterUsableBits.
            if ((ConfigurationReg | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
            {
                errors.Add(new DriverValidationError((int)(ErrorCodes.InvalidConfigurationRegisterUsableBits), String.Format("Invalid value in Configuration Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                                                                                              ConfigurationReg, _parms.ConfigurationRegisterMask)));
                anyErrors = true;
            }

            if ((ConfigurationReg & _configRegisterDefault) != _configRegisterDefault)
            {
                errors.Add(new DriverValidationError((int)(ErrorCodes.InvalidSettings), String.Format("Invalid value in Configuration Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ",
                                                                                              ConfigurationReg, _configRegisterDefault)));
                anyErrors = true;
            }

            // The status byte is copied into the shared settings even when errors were found
            // above. The configuration byte is not copied.
            _parms.StatusRegisterValue = this.StatusReg;

            // Returns true when at least one error was added, so true means the settings are
            // invalid. All four checks run, so several errors can be collected in one call.
            return anyErrors;
        }

        /// <summary>
        /// Always returns false and adds no errors unless a derived class overrides it.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        /// <summary>
        /// GetData, PutData, Get and Put ignore their arguments and always return null.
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
    }
}
