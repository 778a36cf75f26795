/*
 * Writes or checks the device lock register according to the job operation in the shared settings.
 * For Program it writes the chosen value only when lock-down is selected and then verifies. For
 * Verify it only verifies, and for Read it logs the register when a Status Register 3 bit is set;
 * any other operation does nothing. Validate checks the same Status Register 3 bit in the
 * reference settings before a lock-down is allowed. Read failures throw ViperException with lock
 * error codes.
 */
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoCaltatraMx25;
using ViperExceptions;
using AlgoFoundation;
using static AlgoCaltatraMx25.CaltatraMx25CommandSet;
using System.ComponentModel;

namespace Mx25X35F.AlgoMx66U1G9xG
{
    [Serializable]
    public class AlgoMx66U1G9xG_LockRegister : IRun
    {
        /// <summary>
        /// The numeric value of each member is the exact byte compared against the device readback.
        /// Only LockDownSpb is ever written.
        /// </summary>
        public enum LockRegisterProtectionValue
        {
            [Description("0xFF: SPB Unlocked (Default)")]
            DefaultSolidProtection = 0xFF,                    
            [Description("0xBF: SPB Lock Down (OTP)")]
            LockDownSpb = 0xBF,
        }
        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// Cast to a byte from the command set and widened back when passed as the command code. It
        /// is shared by the read in Run and by VerifyLockRegister.
        /// </summary>
        private byte _readLockRegCommand = (byte)Commands.RDLR_2DH;

        public bool Optional { get { return true; } }

        /// <summary>
        /// This one setting picks both what Program writes and what Program and Verify expect to
        /// read back. The constructor sets it to DefaultSolidProtection.
        /// </summary>
        [Configurable("Lock Register Selection",
            ConfigurationAccess.Mutable,
            "See Notes for more info... ",
            ConfigurationPresentation.Default)]
        public LockRegisterProtectionValue LockRegister { get; set; }
        public string Name => "Lock Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        public AlgoMx66U1G9xG_LockRegister(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            this.LockRegister = LockRegisterProtectionValue.DefaultSolidProtection;
        }

        #region Run

        public void Run()
        {
            // Operations not listed fall to default and return without touching the device.
            switch (_parms.JobOperation)
            {


                //Modifies Device - 
                //For security and lock control features, please refer to
                //section SPB (Solid Protect Bit) and section Software Protection Command.
                case JobOperation.Program:

                    //Write Lock Register (Bit 7-0)
                    if (LockRegister == LockRegisterProtectionValue.LockDownSpb) //0xBF - OTP state, cannot write device to 0xBF again
                    {                 
                        // Nothing is written for DefaultSolidProtection; Program then only
                        // confirms that the device already reads 0xFF. Example: a device already
                        // locked down reads 0xBF, so Program with the default selection throws
                        // LockVerifyFailed rather than changing the register.
                        var cmd = new AlgoApi.SQspiCommandParameters("Write Lock Register", (uint)Commands.WRLR_2CH, 1, 0, 1, 0, 0, 0,
                                                        5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                        //Byte Pads - First extra "FF" byte is required because the device you can only reset wip in bit blocks of 8
                        var wrResponse = _api.WriteCmdFifoData(cmd, 0x00, new byte[] { (byte)LockRegister, 0xFF }, true, true);
                        // A failed write throws before any verify, reporting the status as eight
                        // hex digits plus the API's response text.
                        if (wrResponse.Fail) { throw new ViperException(ErrorCodes.VerifyFailed," Failed to write Lock Register - Status:0x" + wrResponse.ResponseValue.ToString("X8") + " - " + wrResponse.ResponseString + "  "); }
                    }

                    //Read and Verify Lock Register
                    VerifyLockRegister();

                    break;

                case JobOperation.Verify:
                    //Read and Verify Lock Register
                    VerifyLockRegister();
                    break;

                //Read and parse the device configuration values.
                case JobOperation.Read:
                    
                    //Read Lock Register
                    var lockReg = new AlgoApi.SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 
                                                                    1, 0, 1, 0, 
                                                                    0, 0);
                    // Requests two bytes; byte 1 is printed first in the log and byte 0 second.
                    var response = _api.ReadDataFifo(lockReg, 0x00, 1, 2, out byte[] readLockReg);
                    if (response.Fail) { throw new ViperException(ErrorCodes.LockLockFailed, "Fail to Read Lock Register - " + response.ResponseString); }
                    
                    //The lock register is only reported when WPS=1
                    var readStatusRegCmd = new AlgoApi.SQspiCommandParameters("Read Status Register 3", (uint)Commands.RDSR3_15H, 1, 0, 1, 0, 0, 0);
                    response = _api.ReadDataFifo(readStatusRegCmd, 0x00, 1, 1, out byte[] readStatusRegisterData3);
                    if (response.Fail) { throw new ViperException(ErrorCodes.LockLockFailed, "Fail to Read Status Register 3 - " + response.ResponseString); }

                    // Bit 0x04 of Status Register 3 decides only whether the value is logged. The
                    // lock register read above happens either way, so a failed read still throws
                    // when the bit is clear.
                    if ((readStatusRegisterData3[0] & 0x04) == 0x04)
                    {
                        Logger.Info($"Read - Lock Register: {readLockReg[1]:X2} {readLockReg[0]:X2}");
                    }
                    else
                        Logger.Info($"Read - Lock Register is not enabled (WPS bit is 0)");

                    break;
                    
                default:
                    //No operation
                    break;
            }
        }

        private void VerifyLockRegister()
        {
            //Read Lock Register (Bit 7-0)
            
            var lockReg = new AlgoApi.SQspiCommandParameters("Read Lock Register", _readLockRegCommand,
                                                            1, 0, 1, 0,
                                                            0, 0);
            // Only byte 0 is verified below; byte 1 is logged but never compared.
            var response = _api.ReadDataFifo(lockReg, 0x00, 1, 2, out byte[] readLockReg);
            if (response.Fail) { throw new ViperException(ErrorCodes.LockLockFailed, "Fail to Read Lock Register - " + response.ResponseString); }
            
            Logger.Info($"Lock Register value from device: {readLockReg[1]:X2} {readLockReg[0]:X2}");
            
            // Example: with LockDownSpb selected, a device reading 0xBF in byte 0 passes whatever
            // byte 1 holds, while a reading of 0xFF throws LockVerifyFailed.
            if ((byte)LockRegister != readLockReg[0])
            {
                throw new ViperException(ErrorCodes.LockVerifyFailed, $"Verify Lock Register - Bit:[7-0] - Expected:0x{(byte)LockRegister:X2} - Actual:0x{readLockReg[0]:X2} ");
            }
        }
        #endregion

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Uses the StatusReg3 value from the reference settings, with no device read. Example:
            // StatusReg3 = 0x00 with LockDownSpb adds error 200 and returns true; with
            // DefaultSolidProtection selected it returns false.
            if (((_parms.Ref.StatusReg3 & 0x04) != 0x04) 
                            && (LockRegister == LockRegisterProtectionValue.LockDownSpb))
            {
                errors.Add(new DriverValidationError(200, "Unable to Lock Down SPB when WPS Bit in Status Register 3 is Disabled"));
                // Returning true signals that an error was added; false means this check found no
                // problem.
                return true;                
            }
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put ignore their arguments and return null.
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

        /// <summary>
        /// One logger shared by all instances; it records the lock register values read in Run and
        /// VerifyLockRegister.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
