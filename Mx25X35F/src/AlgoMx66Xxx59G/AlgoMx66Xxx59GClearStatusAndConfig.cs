/*
 * Writes chosen clear values to the device's status and configuration registers with one command,
 * then reads each register back to confirm it. Run sends both bytes in a single write. It then
 * reads the status register and compares it with the expected value, optionally after masking it
 * with the settings' StatusRegisterMask. Only after that check passes does it read the
 * configuration register, which it compares unmasked. Any failed transfer or mismatch throws a
 * ViperException. The constructor only stores its arguments, so no device access happens until
 * Run.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66Xxx59G
{
    /// <summary>
    /// Clears status and configuration registor values of devices over qpi
    /// </summary>
    [Serializable]
    class AlgoMx66Xxx59GClearStatusAndConfig : IRun
    {
        #region IRun Members
        /// <summary>
        /// Fixed IRun flags: Optional and ModifiesDevice are true and RunSerial is false for every
        /// instance; only Enabled can change after construction.
        /// </summary>
        public bool Optional => true;
        public string Name => "Clear Device Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Fpga Api</param>
        /// <param name="parms">Algorithm settings</param>
        /// <param name="statusRegClearValue">Expoected status regiaster value after clear command</param>
        /// <param name="configRegClearValue">Expected configuration register value after clear command</param>
        /// <param name="useMask">Apply the status register mask before comparing</param>
        public AlgoMx66Xxx59GClearStatusAndConfig(AlgoFpgaApiv04 api, AlgoMx25AlgorithmSettings parms, byte statusRegClearValue = 0x00, byte configRegClearValue = 0x00, bool useMask = false)
        {
            _api = api;
            _parms = parms;
            // Every instance starts enabled; only the setter can turn it off.
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue = configRegClearValue;
            _useMask = useMask;
        }

        /// <summary>
        /// Perform status and configuration register clear over qpi
        /// </summary>
        public void Run()
        {
            // Issue write status and configuration register clear command
            SQspiCommandParameters writeClearStatusConfigRegQuad = new SQspiCommandParameters("Write Status and Configuration Register", 1, 0x01, 0x01, 0x01, 0x01, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);
            // The data bytes go out in the order status value, then configuration value, so with
            // the default arguments the payload is {0x00, 0x00}.
            spiApiResponse response = _api.WriteCmdFifoData(writeClearStatusConfigRegQuad, 0, new Byte[] { _statusRegClearValue, _configRegClearValue }, true, true);
            if (response.Fail)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, String.Format(" Failed to write Status and Configuration Register - Status: {0:X}  ", response.ResponseValue));

            // Read status register
            SQspiCommandParameters readStatusReg = new SQspiCommandParameters("Read Status Register", 0x05, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);
            // One byte is requested, and only statusRegisterValue[0] is used below.
            response = _api.ReadDataFifo(readStatusReg, 0, 1, 1, out byte[] statusRegisterValue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, String.Format(" Failed to read Status Register - Status: {0:X}  ", response.ResponseValue));

            // With _useMask true, a read of 0x42 and a mask of 0x3C compare 0x42 & 0x3C = 0x00
            // against the expected value, so bits outside the mask are ignored; with _useMask
            // false the raw byte must equal _statusRegClearValue exactly. The error message always
            // prints the raw, unmasked byte.
            if ((_useMask ? statusRegisterValue[0] & _parms.StatusRegisterMask : statusRegisterValue[0]) != _statusRegClearValue)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, $"Program Status Register Error - !!! - Expected Value: {_statusRegClearValue:X2}, Actual Value: {statusRegisterValue[0]:X2}");
            // Logged only after the comparison has passed, so a mismatch produces the exception
            // and no info line.
            Logger.Info($"Status Register value from device: {statusRegisterValue[0]:X2}");

            // Read configuration register
            SQspiCommandParameters readConfigReg = new SQspiCommandParameters("Read Status Register", 0x15, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);
            response = _api.ReadDataFifo(readConfigReg, 0, 1, 1, out byte[] configurationRegisterValue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, String.Format(" Failed to read Status Register - Status: {0:X}  ", response.ResponseValue));

            // The configuration register is compared without any mask, whatever _useMask is set
            // to.
            if (configurationRegisterValue[0] != _configRegClearValue)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, $"Program Configuration Register Error - !!! - Expected Value: {_configRegClearValue:X2}, Actual Value: {configurationRegisterValue[0]:X2}");
            Logger.Info($"Configuration Register value from device: {configurationRegisterValue[0]:X2}");
        }

        /// <summary>
        /// Always returns false and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Always returns false; being virtual, it is the one IRun member here a subclass can
        /// override.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and string exchange members of IRun all return null in this class.
        /// </summary>
        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
        #endregion
        #region Variables
        /// <summary>
        /// Static, so one logger is shared by all instances.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary> Fpga Api </summary>
        private AlgoFpgaApiv04 _api;
        /// <summary> Algorithm settings </summary>
        private AlgoMx25AlgorithmSettings _parms;
        /// <summary> Clear value for status register </summary>
        private byte _statusRegClearValue;
        /// <summary> Clear value for configuration register </summary>
        private byte _configRegClearValue;
        /// <summary> Status register mask flag </summary>
        private bool _useMask;
        #endregion
    }
}
