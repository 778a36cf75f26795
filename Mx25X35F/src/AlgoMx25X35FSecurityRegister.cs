/*
 * Programs, verifies and reads two one-time lock bits in the device's security register. The two
 * boolean settings drive Run. Program sends one command per enabled option and ORs the matching
 * bit (0x02 or 0x80) into _securityReg. Verify ORs the same bits without sending anything. Both
 * then read the register back and compare it, masked by the settings' SecurityRegisterMask, with
 * _securityReg. Read only logs the register value, and Validate rejects WriteProtectionSelect
 * unless the configured status register has all four block protection bits set.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace Mx25X35F
{
    #region Lock Down Secured OTP & Write Protection Select
    [Serializable]
    public class AlgoMx25X35FSecurityRegister : IRun, IOperation
    {
        #region DAIO
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion DAIO

        #region AlgoInterface Implementation
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public string Name
        {
            get { return "Security Settings"; }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        [Configurable("Lock Down Secured Otp (0x02)", ConfigurationAccess.Show_ReadOnly_PermLocked_Hex,
            Help = "See Notes for more info... ")]
        public bool LockDownSecuredOtp { get; set; }

        [Configurable("Write Protection Select (0x80)", ConfigurationAccess.Show_ReadOnly_PermLocked_Hex,
            Help = "Disables Block Protection and permanently selects Individual Block Protection." +
            "\nWhen WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform " +
            "any function and become read only." +
            "\nThe Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a " +
            "value of 1." +
            "\nThe Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently " +
            "set to it's current value." +
            "\nSee Notes for more info... ")]
        public bool WriteProtectionSelect { get; set; }

        /// <summary>
        /// Expected register value, built up by Run from the enabled options. It starts at 0, so
        /// with neither option set the verify expects the masked register to read 0.
        /// </summary>
        private byte _securityReg = 0x0;
        /// <summary>
        /// Shared by the Read case and VerifySecurityRegister, so both read the register the same
        /// way.
        /// </summary>
        private SQspiCommandParameters _readSecurityRegisterCommand = new SQspiCommandParameters("Read Security Register", 0x2B, 1, 0, 1, 0, 0, 0);

        private AlgoApi.IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        public AlgoMx25X35FSecurityRegister(AlgoApi.IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // The lock-down command carries an empty payload. The expected bit is set only
                    // after the command succeeds, since a failure throws first.
                    if (LockDownSecuredOtp)
                    {
                        var writeReg = new SQspiCommandParameters("Write Security Register", 0x2F, 1, 0, 0, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0x0, 0xFFFFFFFF);
                        var apiResponse = _api.WriteCmdFifoData(writeReg, 0, new byte[] { }, true, true);
                        if (apiResponse.Fail)
                        {
                            throw new ViperException(ErrorCodes.TestFailure, $" Failed to write Security Register - Status:0x{apiResponse.ResponseValue:X8} - {apiResponse.ResponseString}  ");
                        }
                        _securityReg |= 0x2;
                    }
                    if (WriteProtectionSelect)
                    {
                        // Sent as its own command after lock-down, so each option can be enabled
                        // alone or together with the other.
                        var writeReg = new SQspiCommandParameters("Write Protection Select Enable", 0x68, 1, 0, 0, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0x0, 0xFFFFFFFF);
                        var apiResponse = _api.WriteCmdFifoData(writeReg, 0, new byte[] { }, true, true);
                        if (apiResponse.Fail)
                        {
                            throw new ViperException(ErrorCodes.TestFailure, $" Write Protection Select Command Failed - Status:0x{apiResponse.ResponseValue:X8} - {apiResponse.ResponseString}  ");
                        }
                        _securityReg |= 0x80;
                    }

                    // For example, with both options on, _securityReg is 0x82 here and the masked
                    // register must read exactly 0x82.
                    VerifySecurityRegister();
                    break;
                case JobOperation.Verify:
                    // Verify sends no commands; it only builds the expected value the same way
                    // Program does.
                    if (LockDownSecuredOtp)
                    {
                        _securityReg |= 0x2;
                    }
                    if (WriteProtectionSelect)
                    {
                        _securityReg |= 0x80;
                    }

                    VerifySecurityRegister();
                    break;
                case JobOperation.Read:
                    // Read logs the raw byte but neither compares it nor updates the boolean
                    // settings.
                    var apiResponseReadReg = _api.ReadDataFifo(_readSecurityRegisterCommand, 0, 1, 0x1, out byte[] receiveReg);
                    if (apiResponseReadReg.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadFail, "Fail to Read Security Register - " + apiResponseReadReg.ResponseString);
                    }
                    Logger.Info($"Read - Security Register: {receiveReg[0]:X2}");
                    break;
                default:
                    break;
            }
        }

        private void VerifySecurityRegister()
        {
            var apiResponseReadReg = _api.ReadDataFifo(_readSecurityRegisterCommand, 0, 1, 0x1, out byte[] receiveReg);
            if (apiResponseReadReg.Fail)
            {
                throw new ViperException(ErrorCodes.ReadFail, "Fail to Read Security Register - " + apiResponseReadReg.ResponseString);
            }
            Logger.Info($"Security Register value from device: {receiveReg[0]:X2}");
            // Only bits set in SecurityRegisterMask take part in the comparison, and the message
            // shows the masked value that was compared.
            if (_securityReg != (receiveReg[0] & _parms.SecurityRegisterMask))
            {
                throw new ViperException(ErrorCodes.TestFailure,
                   $"Verify Security Register - Bit:[7-0] - Expected:0x{_securityReg:X2} - Actual:0x{receiveReg[0] & _parms.SecurityRegisterMask:X2} ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            //handle the BP[3-0] if the WPSEL has been enabled
            //the block protection register bits must be set to 1
            if (WriteProtectionSelect && (_parms.StatusRegisterValue & 0x3c) != 0x3c)
            {
                errors.Add(new DriverValidationError((int)AlgoErrors.InvalidArgument,
                   $"Invalid value in Status Register - Value:0x{_parms.StatusRegisterValue:X2} - WPSEL has been Enabled, Block protection bits [3-0] must be set to 1"));
                return true;
            }

            // Returns false when no error was added, including whenever WriteProtectionSelect is
            // off.
            return false;
        }

        /// <summary>
        /// Adds no checks and always reports no error.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region IOperation Members

        /// <summary>
        /// These IOperation members do no work and always return null.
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

        #endregion IOperation

        #endregion AlgoInterface Implementation
    }
    #endregion
}
