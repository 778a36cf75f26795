/*
 * Brings an attached device back to a state where its ID reads correctly. It tries more involved
 * recovery steps in turn and stops at the first one that works. Run checks the ID first, then
 * sends a write-enable and a configuration write through the FPGA command FIFO, then falls back to
 * two pin-level sequences, calling idIsGood after every step. The pin helpers drive raw EX pins
 * directly and do not go through the command FIFO. If every attempt fails, the last ID check
 * throws instead of returning.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

using AlgoApi;
using AlgoFoundation;
using AlgoDioBase;

using ViperExceptions;

namespace Mx25X35F.AlgoMx66X45G
{
    /// <summary>
    /// Reset the mode of an ID check.
    /// </summary>
    [Serializable] public class AlgoMx66X45GIdCheckResetMode : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both come from the constructor and are used by every step; the settings supply the
        /// expected chip ID that idIsGood compares against.
        /// </summary>
        private IAlgoFpgaV04 _apiV04;
        private AlgoMx66X45GAlgorithmSettings _parms;

        public AlgoMx66X45GIdCheckResetMode(IAlgoFpgaV04 api, AlgoMx66X45GAlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;
            // Enabled starts true, so the step runs unless a caller switches it off through the
            // setter.
            Enabled = true;
        }

        /// <summary>
        /// Fixed values reported to the host: optional, modifies the device, not required to run
        /// serially.
        /// </summary>
        public bool Optional => true;
        public string Name => "Clear Device Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }
        private byte[] _readId { get; set; }

        #region IRun Interface
        /// <summary>
        /// Each idIsGood(false) call returns true only on an exact ID match, which ends Run before
        /// anything more is sent. A mismatch only logs, so the next recovery step can still run.
        /// </summary>
        public void Run()
        {
            spiApiResponse apiResp;

            // Check if already configured
            if (idIsGood(false) == true)
                return;

            // Enable writes
            SQspiCommandParameters param1 = new SQspiCommandParameters("WREN STR OPI", 0x06, 8, 8, 8, 1, 0, 0, 5, 6, 254, 0, 255);
            // Address 249 equals 0xF9, the same byte the pin-level sequences send right after
            // 0x06.
            apiResp = _apiV04.WriteCmdFifoData(param1, 249, new byte[0]);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.SPI_WRITE_ERROR, String.Format(" Failed to send WREN command - Status: 0x{0:X}", apiResp.ResponseValue));

            // Write Configuration Register 2 to 00h
            SQspiCommandParameters param2 = new SQspiCommandParameters("Write Configuration Register 2 STR OPI", 0x72, 8, 8, 8, 4, 0, 0, 5, 6, 254, 0, 255);
            // Two zero bytes are written. A failure here throws at once, so the pin-level
            // fallbacks below are never reached.
            apiResp = _apiV04.WriteCmdFifoData(param2, 0x8D000000, new byte[] { 0, 0 });
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.SPI_WRITE_ERROR, String.Format(" Failed to write to Configuration Register 2 at 0x00000000 - Status: 0x{0:X}", apiResp.ResponseValue));

            // Try 8-wire STR OPI
            if(idIsGood(false) == true)
                return;

            // Change to SPI from DTR OPI
            changeToSpiFromDtrOpi();

            // Checked again after the first pin-level sequence, before the variant with the extra
            // clock pulses is tried.
            if (idIsGood(false) == true)
                return;

            // Change to SPI from DTR OPI (With Calculated Parity)
            changeToSpiFromDtrOpiWithParity();

            // The final check passes true. A failed read, a wrong length or a wrong ID throws a
            // ViperException with DEVICE_NOT_RESPONDING; a match just returns.
            idIsGood(true);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Reads the ID with command 0x9F and compares it to _parms.ChipId in two stages. Length is
        /// checked first so a short or long read gets its own message, then the bytes are compared
        /// in order. Each failure either throws or logs and returns false, depending on
        /// throwViperExceptions. Only an exact match returns true, logging the ID at Info level.
        /// </summary>
        private bool idIsGood(bool throwViperExceptions)
        {
            spiApiResponse readIdApiResp;
            SQspiCommandParameters ReadIdFieldsCmd = new SQspiCommandParameters("Read ID", 0x9F, 1, 1, 1, 0, 0, 0);
            readIdApiResp = _apiV04.ReadDataFifo(ReadIdFieldsCmd, 0, 1, 3, out byte[] data);
            if (readIdApiResp.Fail)
            {
                if (throwViperExceptions == true)
                    throw new ViperException(ErrorCodes.DEVICE_NOT_RESPONDING, "Device Read ID Error !!! - Problem Reading ID");
                Logger.Error("Device Read ID Error !!! - Problem Reading ID");
                return false;
            }

            if (data.Length != _parms.ChipId.Length)
            {
                if (throwViperExceptions == true)
                    throw new ViperException(ErrorCodes.DEVICE_NOT_RESPONDING, $"Device Read ID Error: Inconsistent length - Expected: {_parms.ChipId.Length} Actual {data.Length}");
                Logger.Error($"Device Read ID Error: Inconsistent length - Expected: {_parms.ChipId.Length} Actual: {data.Length}");
                return false;
            }

            if (!data.SequenceEqual(_parms.ChipId))
            {
                if(throwViperExceptions == true)
                    throw new ViperException(ErrorCodes.DEVICE_NOT_RESPONDING, "Device Read ID Error: Incorrect ID - Expected: " + _apiV04.CreateStringFromBuffer("", _parms.ChipId) + " Actual: " + _apiV04.CreateStringFromBuffer("", data));
                Logger.Error("Device Read ID Error: Incorrect ID - Expected: " + _apiV04.CreateStringFromBuffer("", _parms.ChipId) + " Actual: " + _apiV04.CreateStringFromBuffer("", data));
                return false;
            }
            else
            {
                Logger.Info("Device ID Read - ID: " + _apiV04.CreateStringFromBuffer("", data));
                return true;
            }
        }
        /// <summary>
        /// Drives bit N of value onto pin EX(9+N), least significant bit on EX9. For 0x06, bits 1
        /// and 2 are set, so EX10 and EX11 go high and the other six pins go low.
        /// </summary>
        private void setDataPins(byte value)
        {
            for (int bit = 0; bit < 8; bit++)
                _apiV04.SetPin("EX" + (9 + bit), (value & (1 << bit)) != 0);
        }
        /// <summary>
        /// Samples EX9 through EX16 in the same bit order setDataPins uses; the method returns
        /// nothing.
        /// </summary>
        private void readDataPins()
        {
            for (int bit = 0; bit < 8; bit++)
                _apiV04.ReadPin("EX" + (9 + bit));
        }
        /// <summary>
        /// One full high-then-low cycle on EX18, leaving the pin low.
        /// </summary>
        private void pulseClock()
        {
            _apiV04.SetPin("EX18", true);
            _apiV04.SetPin("EX18", false);
        }
        /// <summary>
        /// Sends two byte pairs on the data pins, each byte followed by its bitwise complement:
        /// 0x06 then 0xF9, and 0x72 then 0x8D. These are the same values Run sends through the
        /// FIFO. Within a pair, the first byte is set before EX18 rises and the second before it
        /// falls, so one EX18 cycle carries both. EX1 starts low, is pulsed high then low between
        /// the pairs, and is left high at the end.
        /// </summary>
        private void changeToSpiFromDtrOpi()
        {
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX1", false);

            setDataPins(0x06);
            _apiV04.SetPin("EX18", true);
            setDataPins(0xF9);
            _apiV04.SetPin("EX18", false);

            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX1", false);

            setDataPins(0x72);
            _apiV04.SetPin("EX18", true);
            setDataPins(0x8D);
            _apiV04.SetPin("EX18", false);

            // Zero stays on the data pins for three EX18 pulses before EX1 is raised.
            setDataPins(0x00);
            pulseClock();
            pulseClock();
            pulseClock();

            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX18", true);

            readDataPins();
        }
        /// <summary>
        /// Repeats changeToSpiFromDtrOpi, then adds two EX18 pulses after the three zero pulses:
        /// one with 0x00 on the pins and one with 0xFF. That makes five pulses in all before EX1
        /// goes high.
        /// </summary>
        private void changeToSpiFromDtrOpiWithParity()
        {
            _apiV04.SetPin("EX18", false);
            _apiV04.SetPin("EX1", false);

            setDataPins(0x06);
            _apiV04.SetPin("EX18", true);
            setDataPins(0xF9);
            _apiV04.SetPin("EX18", false);

            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX1", false);

            setDataPins(0x72);
            _apiV04.SetPin("EX18", true);
            setDataPins(0x8D);
            _apiV04.SetPin("EX18", false);

            setDataPins(0x00);
            pulseClock();
            pulseClock();
            pulseClock();

            setDataPins(0x00);
            pulseClock();

            setDataPins(0xFF);
            pulseClock();

            _apiV04.SetPin("EX1", true);
            _apiV04.SetPin("EX18", true);

            readDataPins();
        }
        #endregion

        #region IViperDriver Interface
        /// <summary>
        /// These members return fixed values: Validate and Test report false, and the data and
        /// string accessors return null.
        /// </summary>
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
        #endregion
    }
}
