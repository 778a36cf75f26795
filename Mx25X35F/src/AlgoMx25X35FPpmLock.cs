/*
 * Two job steps that program and check the device's lock register, differing in the lock byte
 * values they offer and in how strictly they compare the read-back. Each step reads the job
 * operation from the shared settings passed in at construction. Program writes the chosen byte as
 * the low byte and 0xFF as the high byte, unless the default 0xFF is chosen, and then verifies.
 * Verify only reads and compares, and Read only logs both bytes. Only the low byte is ever
 * compared. The lock-down variant ignores bit 0x40 when the rest of the byte matches 0xFB, while
 * the other variant needs all eight bits to match.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ViperExceptions;

namespace Mx25X35F
{
    #region Password Protection Mode Using Block Protect 0_128
    /// <summary>
    /// Job step for the lock register on parts that use the 0xBF lock-down option for solid
    /// protection bits.
    /// </summary>
    [Serializable]
    public class AlgoMx25X35FPpmLockRegisterSpblkdn : IRun, IOperation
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

        /// <summary>
        /// The other security job steps in this module report the same name.
        /// </summary>
        public string Name
        {
            get
            {
                return "Security Settings";
            }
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

        /// <summary>
        /// Only these three values are offered. The enum's numeric value is cast to a byte and is
        /// both written and expected on read-back.
        /// </summary>
        [Configurable("Lock Register Selection", ConfigurationPresentation.EnumValuesByDescription,
            PossibleValues = new object[] { LockRegisterProtectionValue.DefaultSolidProtection,
            LockRegisterProtectionValue.LockDownSpb, LockRegisterProtectionValue.PasswordProtectionMode },
                        DefaultValue = LockRegisterProtectionValue.DefaultSolidProtection,
            Help = "See Notes for more info... "), DependentConfigurable("Write Protection Select (0x80)", Condition.Not_Equal, true)]
        public LockRegisterProtectionValue LockRegister { get; set; }

        /// <summary>
        /// The write command 0x2C is used as a literal in Run, not kept in a field.
        /// </summary>
        private byte _readLockRegCommand = 0x2D;

        /// <summary>
        /// Each member's value is the raw lock byte. For example, LockDownSpb casts to 0xBF and is
        /// sent as the bytes {0xBF, 0xFF}.
        /// </summary>
        public enum LockRegisterProtectionValue
        {
            [Description("0xFF: Solid Protection Mode (Default)")]
            DefaultSolidProtection = 0xFF,

            [Description("0xBF: Lock Down Solid Protection Bits")]
            LockDownSpb = 0xBF,

            [Description("0xFB: Select Password Protection Mode")]
            PasswordProtectionMode = 0xFB
        }

        private AlgoApi.IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// The default selection makes Program write nothing and only check that the device reads
        /// 0xFF.
        /// </summary>
        public AlgoMx25X35FPpmLockRegisterSpblkdn(AlgoApi.IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            LockRegister = LockRegisterProtectionValue.DefaultSolidProtection;
        }

        public void Run()
        {
            // Any operation other than these three leaves the device untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // The default 0xFF is never written. Program then only verifies that the device
                    // still reads 0xFF.
                    if (LockRegister != LockRegisterProtectionValue.DefaultSolidProtection)
                    {
                        // The final masks here are 0xFFFFFFFE and 0xFFFFFFFF, while the Spm
                        // variant passes 0xFC and 0xFF.
                        var writeReg = new SQspiCommandParameters("Write Lock Register", 0x2C, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0x0, 0xFFFFFFFF);
                        // The chosen lock value is the low byte and 0xFF is the high byte of the
                        // two-byte register.
                        var apiResponse = _api.WriteCmdFifoData(writeReg, 0, new byte[] { (byte)LockRegister, 0xFF }, true, true);
                        // On a failed write the exception skips verification.
                        if (apiResponse.Fail)
                        {
                            throw new ViperException(ErrorCodes.TestFailure, $" Failed to write Lock Register - Status:0x{apiResponse.ResponseValue:X8} - {apiResponse.ResponseString}  ");
                        }
                    }
                    // A mismatch throws TestFailure, so a device that already holds another lock
                    // value fails Program even when the default is selected.
                    VerifyLockRegister();
                    break;
                case JobOperation.Verify:
                    VerifyLockRegister();
                    break;
                case JobOperation.Read:
                    // The read response is not checked here. The value is only logged, high byte
                    // first.
                    var readReg = new SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 1, 0, 1, 0, 0, 0);
                    // The response status is ignored, and the result is only logged.
                    _api.ReadDataFifo(readReg, 0, 1, 0x2, out byte[] receiveReg);
                    Logger.Info($"Read - Lock Register: {receiveReg[1]:X2} {receiveReg[0]:X2}");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads two bytes and logs both, high byte first, but only the low byte decides pass or
        /// fail.
        /// </summary>
        private void VerifyLockRegister()
        {
            var readReg = new SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 1, 0, 1, 0, 0, 0);
            // A read failure here reports ERR_SPI_READ_ERROR, which differs from the ReadFail code
            // used by the other security steps.
            var apiResponseReadReg = _api.ReadDataFifo(readReg, 0, 1, 0x2, out byte[] receiveReg);
            if (apiResponseReadReg.Fail)
            {
                throw new ViperException(ErrorCodes.ERR_SPI_READ_ERROR, "Fail to Read Lock Register - " + apiResponseReadReg.ResponseString);
            }
            Logger.Info($"Lock Register: {receiveReg[1]:X2} {receiveReg[0]:X2}");
            // Bit 0x40 of the lock byte can read back differently because the status register uses
            // it. So when the byte with 0x40 forced on equals 0xFB, 0x40 is ignored and the byte
            // counts as password mode. For example, a read of 0xBB is compared as 0xFB.
            if ((receiveReg[0] | 0x40) == 0xfb) //0x40 part of the lock register is used in our status register
            {
                // Inside this branch the masked byte is always 0xFB, so only
                // PasswordProtectionMode passes. For example, with LockDownSpb selected a read of
                // 0xBB fails and reports Actual 0xFB.
                if ((byte)LockRegister != (receiveReg[0] | 0x40))
                {
                    throw new ViperException(ErrorCodes.TestFailure,
                       $"Verify Lock Register - Bit:[7-0] - Expected:0x{(byte)LockRegister:X2} - Actual:0x{receiveReg[0] | 0x40:X2} ");
                }
            }
            else if ((byte)LockRegister != receiveReg[0])
            {
                // Outside the password case the match must be exact. For example, a setting of
                // 0xBF passes on a read of 0xBF, because 0xBF OR 0x40 is 0xFF, which skips the
                // branch above.
                throw new ViperException(ErrorCodes.TestFailure,
                   $"Verify Lock Register - Bit:[7-0] - Expected:0x{(byte)LockRegister:X2} - Actual:0x{receiveReg[0]:X2} ");
            }
        }

        /// <summary>
        /// No check is made on the selection, so no error is ever added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Always reports no errors, and subclasses may override it.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region IOperation Members

        /// <summary>
        /// None of the IOperation members exchange data with this step. Each one returns null.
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

    #region Password Protection Mode Using Block Protect bits(3-0)
    /// <summary>
    /// Job step for the lock register on parts that offer 0xFD solid protection mode instead of
    /// lock-down.
    /// </summary>
    [Serializable]
    public class AlgoMx25X35FPpmLockRegisterSpm : IRun, IOperation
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

        /// <summary>
        /// Same step name as the lock-down variant, so the two are told apart only by type.
        /// </summary>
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

        /// <summary>
        /// The offered values differ from the lock-down variant: 0xFD takes the place of 0xBF.
        /// </summary>
        [Configurable("Lock Register Selection", ConfigurationPresentation.EnumValuesByDescription,
            PossibleValues = new object[] { LockRegisterProtectionValue.DefaultSectorProtection,
            LockRegisterProtectionValue.SectorProtectionMode, LockRegisterProtectionValue.PasswordProtectionMode },
            DefaultValue = LockRegisterProtectionValue.DefaultSectorProtection,
            Help = "See Notes for more info... "), DependentConfigurable("Write Protection Select (0x80)", Condition.Not_Equal, true)]
        public LockRegisterProtectionValue LockRegister { get; set; }

        /// <summary>
        /// Same command bytes as the lock-down variant, but here both are held in fields.
        /// </summary>
        private byte _readLockRegCommand = 0x2D;
        private byte _writeLockRegCommand = 0x2C;

        /// <summary>
        /// Each member's value is the raw lock byte that is written and compared. For example,
        /// SectorProtectionMode casts to 0xFD.
        /// </summary>
        public enum LockRegisterProtectionValue
        {
            [Description("0xFF: Default Solid Protection Mode (default)")]
            DefaultSectorProtection = 0xFF,

            [Description("0xFD: Select Solid Protection Mode")]
            SectorProtectionMode = 0xFD,

            [Description("0xFB: Select Password Protection Mode")]
            PasswordProtectionMode = 0xFB
        }

        private AlgoApi.IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// Starts at 0xFF, so an unchanged setting makes Program only verify.
        /// </summary>
        public AlgoMx25X35FPpmLockRegisterSpm(AlgoApi.IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            LockRegister = LockRegisterProtectionValue.DefaultSectorProtection;
        }

        public void Run()
        {
            // Operations other than Program, Verify and Read do nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // Writing 0xFF is skipped, so a default selection only checks that the device
                    // still reads 0xFF.
                    if (LockRegister != LockRegisterProtectionValue.DefaultSectorProtection)
                    {
                        // Unlike the lock-down variant, the write command comes from a field and
                        // the final masks are 0xFC and 0xFF.
                        var writeReg = new SQspiCommandParameters("Write Lock Register", _writeLockRegCommand, 1, 0, 1, 0, 0, 0, 5, 6, 0xFC, 0x0, 0xFF);
                        // For SectorProtectionMode the bytes sent are {0xFD, 0xFF}, with the
                        // chosen byte first as the low byte.
                        var apiResponse = _api.WriteCmdFifoData(writeReg, 0, new byte[] { (byte)LockRegister, 0xFF}, true, true);
                        if (apiResponse.Fail)
                        {
                            // The write failure is reported as TestFailure with the status value,
                            // and verification is skipped.
                            throw new ViperException(ErrorCodes.TestFailure, $" Failed to write Lock Register - Status:0x{apiResponse.ResponseValue:X8} - {apiResponse.ResponseString}  ");
                        }
                    }
                    // Verification also runs for the default selection, so a device that no longer
                    // reads 0xFF fails Program.
                    VerifyLockRegister();
                    break;
                case JobOperation.Verify:
                    VerifyLockRegister();
                    break;
                case JobOperation.Read:
                    var readReg = new SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 1, 0, 1, 0, 0, 0);
                    // As in the lock-down variant, the read status is not checked before the bytes
                    // are logged.
                    _api.ReadDataFifo(readReg, 0, 1, 0x2, out byte[] receiveReg);
                    // Logged high byte first. For example, received bytes {0xFD, 0xFF} print as
                    // "FF FD".
                    Logger.Info($"Lock Register: {receiveReg[1]:X2} {receiveReg[0]:X2}");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads two bytes, logs them, and compares only the low byte with the selected value.
        /// </summary>
        private void VerifyLockRegister()
        {
            var readReg = new SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 1, 0, 1, 0, 0, 0);
            var apiResponseReadReg = _api.ReadDataFifo(readReg, 0, 1, 0x2, out byte[] receiveReg);
            if (apiResponseReadReg.Fail)
            {
                // A failed read throws ERR_SPI_READ_ERROR before anything is compared.
                throw new ViperException(ErrorCodes.ERR_SPI_READ_ERROR, "Fail to Read Lock Register - " + apiResponseReadReg.ResponseString);
            }
            Logger.Info($"Lock Register: {receiveReg[1]:X2} {receiveReg[0]:X2}");
            // Unlike the lock-down variant, all eight bits of the low byte must match exactly.
            if ((byte)LockRegister != receiveReg[0])
            {
                // No bit is ignored here. For example, with PasswordProtectionMode selected a read
                // of 0xBB fails here, while the lock-down variant would accept it as 0xFB.
                throw new ViperException(ErrorCodes.TestFailure,
                   $"Verify Lock Register - Bit:[7-0] - Expected:0x{(byte)LockRegister:X2} - Actual:0x{receiveReg[0]:X2} ");
            }
        }

        /// <summary>
        /// No check is made on the selection, so this always returns false and adds no errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Always reports no errors, and subclasses may override it.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region IOperation Members

        /// <summary>
        /// The IOperation members carry no data for this step. Each one returns null.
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
