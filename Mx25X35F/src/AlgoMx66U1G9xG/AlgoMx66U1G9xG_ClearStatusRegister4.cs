/*
 * Writes caller-supplied clear values into four device status registers in a fixed order, then
 * switches the device into 4-byte addressing. For each register it writes the value, reads the
 * register back, and compares the readback under masks before it moves to the next register. Any
 * failed transfer or mismatched readback throws a ViperException with VerifyFailed, so a failure
 * leaves every later register and the 4-byte mode step unexecuted. The compare masks come from the
 * shared algorithm settings, and register 2 is also filtered by a fixed mask held in the class.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using ViperExceptions;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;

using Newtonsoft.Json;
using static AlgoCaltatraMx25.CaltatraMx25CommandSet;

namespace Mx25X35F.AlgoMx66U1G9xG
{
    [Serializable]
    public class AlgoMx66U1G9xG_ClearStatusRegister4 : IRun
    {
        /// <summary>
        /// Every command goes through this object; it is assigned once in the constructor, so a
        /// null here fails on the first write in Run.
        /// </summary>
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// Supplies StatusRegisterMask4, indexed 0 to 3 for registers 1 to 4. The array needs at
        /// least four entries; otherwise a later readback throws IndexOutOfRangeException after
        /// earlier registers were already written.
        /// </summary>
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// Extra readback filter applied only to register 2. It is fixed at 0xC7 in the
        /// constructor, which drops bits 3 to 5 (0x38) from the compare.
        /// </summary>
        private byte _statusRegOtpBitMask;
        /// <summary>
        /// Each clear value is both the byte written and the expected masked readback, so a value
        /// with a bit set outside its mask can never verify. Example: with clear value 0x01 and
        /// mask 0xFE, readback &amp; 0xFE always has bit 0 zero and never equals 0x01.
        /// </summary>
        private byte _statusRegClearValue1;
        private byte _statusRegClearValue2;
        private byte _statusRegClearValue3;
        private byte _statusRegClearValue4;

        public bool Optional { get { return true; } }
        public string Name => "Clear Device Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// All four clear values default to 0x00, so a caller that passes only api and parms
        /// expects every bit the masks keep to read back as zero.
        /// </summary>
        public AlgoMx66U1G9xG_ClearStatusRegister4(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms, byte statusRegClearValue1 = 0x00, byte statusRegClearValue2 = 0x00, byte statusRegClearValue3 = 0x00, byte statusRegClearValue4 = 0x00)
        {
            _api = api;
            _parms = parms;
            Enabled = true;

            _statusRegClearValue1 = statusRegClearValue1;
            _statusRegClearValue2 = statusRegClearValue2;
            _statusRegClearValue3 = statusRegClearValue3;
            _statusRegClearValue4 = statusRegClearValue4;
             
            _statusRegOtpBitMask = 0xC7;
        }

        #region Run
        /// <summary>
        /// Runs four write-then-readback pairs, register 1 through 4, then the 4-byte mode command.
        /// Each step throws before the next starts, so an escaping exception can leave some
        /// registers rewritten and others untouched.
        /// </summary>
        public void Run()
        {           
            
            //The Write Status Register-1(WRSR-1) is equired to be set prior to WRSR-2 as some bits will be OR'ed based on the WRSR-2 values when programming WRSR-1                        

            //Clear Status Register - 1
            var cmd = new SQspiCommandParameters("Write Status Register 1", (uint)Commands.WRRRS_01H, 1, 0, 1, 0x00, 0, 0, 
                                            5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // Only response.Fail is checked here; the readback that follows is what confirms the
            // value the register actually holds.
            var response = _api.WriteCmdFifoData(cmd, 0x00, new byte[] { _statusRegClearValue1 }, true, true);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed," Failed to write Status Register 1 - Status: " + response.ResponseValue.ToString("X") + "  "); }
                        
            // Read Status Register 1 
            cmd = new SQspiCommandParameters("Read Status Register 1", (uint)Commands.RDSR1_05H, 1, 0, 1, 0, 0, 0);
            // Reads one byte into readStatusRegister1Data; only element 0 takes part in the
            // compare.
            response = _api.ReadDataFifo(cmd, 0x00, 1, 1, out byte[] readStatusRegister1Data);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to read Status Register 1 - Status: " + response.ResponseValue.ToString("X") + "  "); }
            // Bits cleared in StatusRegisterMask4[0] are ignored. Example: with mask 0xFC and
            // clear value 0x00, a readback of 0x02 gives 0x02 & 0xFC = 0x00, which passes even
            // though bit 1 is still set.
            if (_statusRegClearValue1 != (readStatusRegister1Data[0] & _parms.StatusRegisterMask4[0]))
            {
                // Actual is the raw, unmasked byte, so it can show set bits that the compare
                // ignored.
                throw new ViperException(ErrorCodes.VerifyFailed, $"Status Register 1 - Expected:0x{_statusRegClearValue1:X} - Actual:0x{readStatusRegister1Data[0]:X} ");
            }

            //Clear Status Register - 2
            cmd = new SQspiCommandParameters("Write Status Register 2", (uint)Commands.WRRSR2_31H, 1, 0, 1, 0x00, 0, 0,
                                                5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            response = _api.WriteCmdFifoData(cmd, 0x00, new byte[] { _statusRegClearValue2 }, true, true);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to write Status Register 2 - Status: " + response.ResponseValue.ToString("X") + "  "); }

            // Read Status Register 2
            cmd = new SQspiCommandParameters("Read Status Register 2", (uint)Commands.RDSR2_35H, 1, 0, 1, 0, 0, 0);
            response = _api.ReadDataFifo(cmd, 0x00, 1, 1, out byte[] readStatusRegister2Data);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to read Status Register 2 - Status: " + response.ResponseValue.ToString("X") + "  "); }
            // Both masks are ANDed, so bits 3 to 5 never count, whatever StatusRegisterMask4[1]
            // holds. Example: clear value 0x00 with readback 0x38 gives 0x38 & 0xC7 = 0x00 and
            // passes; readback 0x40 with settings mask 0xFF gives 0x40 and throws. The Erase step
            // reads these same three bits one at a time to pick which security sectors it erases.
            if (_statusRegClearValue2 != (readStatusRegister2Data[0] & _statusRegOtpBitMask & _parms.StatusRegisterMask4[1]))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Status Register 2 - Expected:0x{_statusRegClearValue2:X} - Actual:0x{readStatusRegister2Data[0]:X} ");
            }
                                 
            //Clear Status Register - 3
            cmd = new SQspiCommandParameters("Write Status Register 3", (uint)Commands.WRRSR3_11H, 1, 0, 1, 0x00, 0, 0,
                                                5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            response = _api.WriteCmdFifoData(cmd, 0x00, new byte[] { _statusRegClearValue3 }, true, true);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to write Status Register 3 - Status: " + response.ResponseValue.ToString("X") + "  "); }

            // Read Status Register 3
            cmd = new SQspiCommandParameters("Read Status Register 3", (uint)Commands.RDSR3_15H, 1, 0, 1, 0, 0, 0);
            response = _api.ReadDataFifo(cmd, 0x00, 1, 1, out byte[] readStatusRegister3Data);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to read Status Register 3 - Status: " + response.ResponseValue.ToString("X") + "  "); }
            // Register 3, like registers 1 and 4, is filtered only by its settings mask.
            if (_statusRegClearValue3 != (readStatusRegister3Data[0] & _parms.StatusRegisterMask4[2]))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Status Register 3 - Expected:0x{_statusRegClearValue3:X} - Actual:0x{readStatusRegister3Data[0]:X} ");
            }

            //Clear Status Register - 4
            cmd = new SQspiCommandParameters("Write Status Register 4", (uint)Commands.WRRSR4_BFH, 1, 0, 1, 0x00, 0, 0,
                                                5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            response = _api.WriteCmdFifoData(cmd, 0x00, new byte[] { _statusRegClearValue4 }, true, true);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to write Status Register 4 - Status: " + response.ResponseValue.ToString("X") + "  "); }
                        
            // Read Status Register 4
            cmd = new SQspiCommandParameters("Read Status Register 4", (uint)Commands.RDSR4_BEH, 1, 0, 1, 0, 0, 0);
            response = _api.ReadDataFifo(cmd, 0x00, 1, 1, out byte[] readStatusRegister4Data);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to read Status Register 4 - Status: " + response.ResponseValue.ToString("X") + "  "); }
            if (_statusRegClearValue4 != (readStatusRegister4Data[0] & _parms.StatusRegisterMask4[3]))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Status Register 4 - Expected:0x{_statusRegClearValue4:X} - Actual:0x{readStatusRegister4Data[0]:X} ");
            }

            //Enter 4 Byte Address Mode
            cmd = new SQspiCommandParameters("Enter 4-Byte Mode", (uint)Commands.EN4B_B7H, 1, 0, 0, 0, 0, 0);
            // Sent with no data bytes and both flags false, unlike the register writes. It is
            // reached only after all four registers have verified.
            response = _api.WriteCmdFifoData(cmd, 0x00, new byte[0], false, false);
            if (response.Fail) { throw new ViperException(ErrorCodes.VerifyFailed, " Failed to enter 4-Byte Mode - Status: " + response.ResponseValue.ToString("X") + "  "); }

            // Logged only on success; every failure leaves Run through one of the exceptions
            // above.
            Logger.Info($"Enter 4-Byte Mode Complete");

        }

        #endregion

        /// <summary>
        /// Adds nothing to errors and returns false, the same result LockRegister's Validate gives
        /// when its check finds no problem.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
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
        /// Shared by all instances of the class; here it is used only for the success message at
        /// the end of Run.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
