/*
 * Makes sure the device answers a single-line Read ID (0x9F) with the configured chip ID, and
 * tries recovery steps when it does not. Run reads the ID first and returns as soon as a read
 * matches. Otherwise it sends an eight-line write enable and a Configuration Register 2 write of
 * two zero bytes through the command FIFO, then drives fixed pin sequences directly, rereading the
 * ID after each stage. idIsGood is the shared check: the earlier calls only log a mismatch, while
 * the final call throws a ViperException, so Run either ends with a matching ID or fails. The
 * interface members in the region return fixed answers.
 */
using AlgoCaltatraMx25;
using System;
using System.Linq;
using AlbeRo.Viper.DriverInterface;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;
using AlgoDioBase;

namespace Mx25X35F.AlgoMx66UW
{
    /// <summary>
    /// Holds only the FPGA API and the algorithm settings, and Run keeps no result between calls,
    /// so each call repeats the full check-and-recover sequence from the start.
    /// </summary>
    [Serializable()]
    public class AlgoMx66UWIdCheckResetMode : IRun, IOperation
    {
        /// <summary>
        /// One static logger is shared by every instance; idIsGood reports mismatches through it
        /// when it is not throwing.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _apiV04;
        private AlgoMx25AlgorithmSettings _parms;

        public bool Optional { get => true; }

        public string Name { get => "Clear Device Register"; }

        /// <summary>
        /// Reported as true because Run can send a register write and drive device pins whenever
        /// the first ID read does not match.
        /// </summary>
        public bool ModifiesDevice { get => true; }

        public bool RunSerial { get => false; }

        /// <summary>
        /// The only writable flag here; the constructor sets it to true.
        /// </summary>
        public bool Enabled { get; set; }

        private byte[] _readId { get; set; }

        /// <summary>
        /// Stores the API and the settings without checking them, so a null api or parms shows up
        /// as a NullReferenceException only when Run first dereferences it.
        /// </summary>
        public AlgoMx66UWIdCheckResetMode(IAlgoFpgaV04 api,
        AlgoMx25AlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// Up to four ID reads, with three recovery stages between them: the eight-line register
        /// write, the plain pin sequence, and the pin sequence with two extra data groups. Each
        /// stage runs only if the read before it did not match. A failed FIFO transfer in the first
        /// stage throws at once, skipping the pin stages.
        /// </summary>
        public void Run()
        {
            // A device that already answers correctly gets nothing sent to it, so recovery never
            // disturbs a working part.
            if (idIsGood(false))
                return;

            // Write enable with eight lines for instruction, address and data, sent before the
            // register write that follows. A failed transfer throws here, so the register write is
            // never attempted without it.
            SQspiCommandParameters cpSet = new SQspiCommandParameters(
              "WREN STR OPI",                                                         //cpName
              0x06,                                                                   //inst              :Write Enable (str opi)
              8,                                                                      //instMode
              8,                                                                      //addrMode
              8,                                                                      //dataMode
              1,                                                                      //addrBytes
              0,                                                                      //dummyCycles
              0x00,                                                                   //validBitFifoBase
              5,                                                                      //outByteFifoBase
              6,                                                                      //inByteFifoBase
              0xFE,                                                                   //oeFifoBase
              0x00,                                                                   //useDtrMode
              0xFF                                                                    //useParity
              );
            // Only the instruction and the single address byte 0xF9 go out; the data array is
            // empty.
            spiApiResponse rsp = _apiV04.WriteCmdFifoData(cpSet, 0xF9, new byte[] { }, false, false);
            if (rsp.Fail)
            {
                // The status is printed in hex, so for example a response value of 26 appears as
                // 0x1A.
                throw new ViperException(ErrorCodes.I2cErrInCommandFifoExecution, string.Format(" Failed to send WREN command - Status: 0x{0:X}"
                        , rsp.ResponseValue));
            }
          
            // Uses the same eight-line settings as the write enable but four address bytes, so the
            // address argument below goes out as a full 32-bit value.
            cpSet = new SQspiCommandParameters(
              "Write Configuration Register 2 STR OPI",                               //cpName
              0x72,                                                                   //inst              :Write Configuration Register 2 (str opi)
              8,                                                                      //instMode
              8,                                                                      //addrMode
              8,                                                                      //dataMode
              4,                                                                      //addrBytes
              0,                                                                      //dummyCycles
              0x00,                                                                   //validBitFifoBase
              5,                                                                      //outByteFifoBase
              6,                                                                      //inByteFifoBase
              0xFE,                                                                   //oeFifoBase
              0x00,                                                                   //useDtrMode
              0xFF                                                                    //useParity
              );
            // Sends 0x8D000000 in the four-byte address field followed by two zero data bytes.
            rsp = _apiV04.WriteCmdFifoData(cpSet, 0x8D000000, new byte[2] { 0, 0 }, false, false);
            if (rsp.Fail)
            {
                throw new ViperException(ErrorCodes.I2cErrInCommandFifoExecution, string.Format(" Failed to write to Configuration Register 2 at 0x00000000" +
                " - Status: 0x{0:X}"
                        , rsp.ResponseValue));
            }


            // First recheck, after the register write; a match here ends Run without touching any
            // pins.
            if (idIsGood(false))
                return;
            else
                changeToSpiFromDtrOpi();

            // Second recheck, after the plain pin sequence; only a failure here leads to the
            // longer sequence with the two extra groups.
            if (idIsGood(false))
                return;
            else
                changeToSpiFromDtrOpiWithParity();


            // The final check has throwing enabled, so a read failure or mismatch here raises
            // IdCheckError. Run therefore never returns normally with a wrong ID, and the true
            // result on success is not needed.
            idIsGood(true);
        }

        /// <summary>
        /// Reads the ID and checks it in three steps (transfer status, length, bytes), stopping at
        /// the first failure. throwViperExceptions picks between throwing an IdCheckError and
        /// logging an error then returning false. It returns true only when the bytes equal
        /// _parms.ChipId exactly, after logging the ID.
        /// </summary>
        private bool idIsGood(bool throwViperExceptions)
        {
            // The standard 0x9F Read ID in single-line mode.
            SQspiCommandParameters cpReadId = new SQspiCommandParameters("Read ID", 0x9F, 1, 1, 1, 0, 0, 0);

            byte[] readBuf;
            // readBuf is filled by the API, so its length is checked below rather than assumed.
            var rsp = _apiV04.ReadDataFifo(cpReadId, 0, 1, 3, out readBuf);

            if (rsp.Fail)
            {
                if (throwViperExceptions)
                    throw new ViperException(ErrorCodes.IdCheckError, $"Device Read ID Error !!! - Problem Reading ID");
                else
                    Logger.Error("Device Read ID Error !!! - Problem Reading ID");
                // Reached only in logging mode; readBuf is not examined after a failed transfer.
                return false;
            }

            // Checked before SequenceEqual so that a wrong length gets its own message, even
            // though SequenceEqual would also fail it. For example, a configured four-byte ID
            // against a three-byte read stops here, reporting Expected 4 and Actual 3.
            if (readBuf.Length != _parms.ChipId.Length)
            {
                if (throwViperExceptions)
                    throw new ViperException(ErrorCodes.IdCheckError, $"Device Read ID Error: Inconsistent length" +
                        $" - Expected: {_parms.ChipId.Length}" +
                        $" Actual {readBuf.Length}");
                else
                    Logger.Error($"Device Read ID Error: Inconsistent length" +
                        $" - Expected: {_parms.ChipId.Length}" +
                        $" Actual: {readBuf.Length}");
                return false;
            }

            // Compares the bytes in order; for example, a read of 01 02 03 against a configured 01
            // 02 04 fails here, and both IDs are printed through CreateStringFromBuffer.
            if (!readBuf.SequenceEqual(_parms.ChipId))
            {
                if (throwViperExceptions)
                    throw new ViperException(ErrorCodes.IdCheckError, "Device Read ID Error: Incorrect ID" +
                            " - Expected: " + _apiV04.CreateStringFromBuffer("", _parms.ChipId) +
                            " Actual: " + _apiV04.CreateStringFromBuffer("", readBuf));
                else
                    Logger.Error("Device Read ID Error: Incorrect ID" +
                            " - Expected: " + _apiV04.CreateStringFromBuffer("", _parms.ChipId) +
                            " Actual: " + _apiV04.CreateStringFromBuffer("", readBuf));

                return false;

            }

            // Logged on every successful check, so a Run that recovers the device logs one or more
            // errors followed by a single info line.
            Logger.Info("Device ID Read - ID: " + _apiV04.CreateStringFromBuffer("", readBuf));
            return true;

        }

        /// <summary>
        /// Drives the device pins directly instead of using the command FIFO. EX9 to EX16 are set
        /// together as a group of eight levels, and each group is followed by one level change on
        /// EX18, so a group goes with each rising and each falling edge. The read-back at the end
        /// is not checked; Run's next idIsGood call decides whether this worked.
        /// </summary>
        private void changeToSpiFromDtrOpi()
        {
            // EX18 and EX1 are pulled low first, so the first group is in place before the first
            // EX18 edge.
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX1", false);
            _apiV04.SetPin("EX9", false);
            _apiV04.SetPin("EX10", true);
            _apiV04.SetPin("EX11", true);
            _apiV04.SetPin("EX12", false);
            _apiV04.SetPin("EX13", false);
            _apiV04.SetPin("EX14", false);
            _apiV04.SetPin("EX15", false);
            _apiV04.SetPin("EX16", false);
            // First EX18 rise. The group set next (1001 1111 across EX9 to EX16) is the bitwise
            // inverse of the one just set (0110 0000).
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX9", true);
            _apiV04.SetPin("EX10", false);
            _apiV04.SetPin("EX11", false);
            _apiV04.SetPin("EX12", true);
            _apiV04.SetPin("EX13", true);
            _apiV04.SetPin("EX14", true);
            _apiV04.SetPin("EX15", true);
            _apiV04.SetPin("EX16", true);
            _apiV04.SetPin("EX18", false);
            // EX1 is pulsed high and back low between the first pair of groups and the second
            // pair.
            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX1", false);
            _apiV04.SetPin("EX9", false);
            _apiV04.SetPin("EX10", true);
            _apiV04.SetPin("EX11", false);
            _apiV04.SetPin("EX12", false);
            _apiV04.SetPin("EX13", true);
            _apiV04.SetPin("EX14", true);
            _apiV04.SetPin("EX15", true);
            _apiV04.SetPin("EX16", false);
            // Second pair, same pattern: the group set after this rise (1011 0001) is the inverse
            // of the one before it (0100 1110).
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX9", true);
            _apiV04.SetPin("EX10", false);
            _apiV04.SetPin("EX11", true);
            _apiV04.SetPin("EX12", true);
            _apiV04.SetPin("EX13", false);
            _apiV04.SetPin("EX14", false);
            _apiV04.SetPin("EX15", false);
            _apiV04.SetPin("EX16", true);
            _apiV04.SetPin("EX18", false);
            // All eight lines go low and stay low while EX18 completes this edge and then makes
            // three full high pulses.
            _apiV04.SetPin("EX9", false);
            _apiV04.SetPin("EX10", false);
            _apiV04.SetPin("EX11", false);
            _apiV04.SetPin("EX12", false);
            _apiV04.SetPin("EX13", false);
            _apiV04.SetPin("EX14", false);
            _apiV04.SetPin("EX15", false);
            _apiV04.SetPin("EX16", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            // The sequence ends with EX1 and EX18 both left high.
            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX18", true);
            // The eight levels are read back, but the results are neither stored nor compared.
            _apiV04.ReadPin("EX9");
            _apiV04.ReadPin("EX10");
            _apiV04.ReadPin("EX11");
            _apiV04.ReadPin("EX12");
            _apiV04.ReadPin("EX13");
            _apiV04.ReadPin("EX14");
            _apiV04.ReadPin("EX15");
            _apiV04.ReadPin("EX16");
        }
        /// <summary>
        /// Repeats changeToSpiFromDtrOpi up to the three low pulses. It then adds an all-low group
        /// and an all-high group, each with one EX18 pulse, before raising EX1 and EX18. The shared
        /// part is copied rather than called, so an edit to it changes only one of the two methods.
        /// </summary>
        private void changeToSpiFromDtrOpiWithParity()
        {
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX1", false);
            _apiV04.SetPin("EX9", false);
            _apiV04.SetPin("EX10", true);
            _apiV04.SetPin("EX11", true);
            _apiV04.SetPin("EX12", false);
            _apiV04.SetPin("EX13", false);
            _apiV04.SetPin("EX14", false);
            _apiV04.SetPin("EX15", false);
            _apiV04.SetPin("EX16", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX9", true);
            _apiV04.SetPin("EX10", false);
            _apiV04.SetPin("EX11", false);
            _apiV04.SetPin("EX12", true);
            _apiV04.SetPin("EX13", true);
            _apiV04.SetPin("EX14", true);
            _apiV04.SetPin("EX15", true);
            _apiV04.SetPin("EX16", true);
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX1", false);
            _apiV04.SetPin("EX9", false);
            _apiV04.SetPin("EX10", true);
            _apiV04.SetPin("EX11", false);
            _apiV04.SetPin("EX12", false);
            _apiV04.SetPin("EX13", true);
            _apiV04.SetPin("EX14", true);
            _apiV04.SetPin("EX15", true);
            _apiV04.SetPin("EX16", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX9", true);
            _apiV04.SetPin("EX10", false);
            _apiV04.SetPin("EX11", true);
            _apiV04.SetPin("EX12", true);
            _apiV04.SetPin("EX13", false);
            _apiV04.SetPin("EX14", false);
            _apiV04.SetPin("EX15", false);
            _apiV04.SetPin("EX16", true);
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX9", false);
            _apiV04.SetPin("EX10", false);
            _apiV04.SetPin("EX11", false);
            _apiV04.SetPin("EX12", false);
            _apiV04.SetPin("EX13", false);
            _apiV04.SetPin("EX14", false);
            _apiV04.SetPin("EX15", false);
            _apiV04.SetPin("EX16", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            // Extra step not in the plain sequence: an all-low group clocked by a single EX18
            // pulse.
            _apiV04.SetPin("EX9", false);
            _apiV04.SetPin("EX10", false);
            _apiV04.SetPin("EX11", false);
            _apiV04.SetPin("EX12", false);
            _apiV04.SetPin("EX13", false);
            _apiV04.SetPin("EX14", false);
            _apiV04.SetPin("EX15", false);
            _apiV04.SetPin("EX16", false);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            // All eight lines high, clocked by one more EX18 pulse, before the same EX1 and EX18
            // ending.
            _apiV04.SetPin("EX9", true);
            _apiV04.SetPin("EX10", true);
            _apiV04.SetPin("EX11", true);
            _apiV04.SetPin("EX12", true);
            _apiV04.SetPin("EX13", true);
            _apiV04.SetPin("EX14", true);
            _apiV04.SetPin("EX15", true);
            _apiV04.SetPin("EX16", true);
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX18", true);
            // As in the plain sequence, these reads are discarded; the next ID read in Run judges
            // the result.
            _apiV04.ReadPin("EX9");
            _apiV04.ReadPin("EX10");
            _apiV04.ReadPin("EX11");
            _apiV04.ReadPin("EX12");
            _apiV04.ReadPin("EX13");
            _apiV04.ReadPin("EX14");
            _apiV04.ReadPin("EX15");
            _apiV04.ReadPin("EX16");

        }

        #region Required methods for IDriver

        /// <summary>
        /// There are no settings to check: it adds nothing to errors and returns false, meaning no
        /// errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasErrors = false;

            return hasErrors;
        }

        /// <summary>
        /// Virtual, so a subclass can add checks; here it always reports no errors.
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
