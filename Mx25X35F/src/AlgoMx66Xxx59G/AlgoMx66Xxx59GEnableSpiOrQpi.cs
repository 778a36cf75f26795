/*
 * Switches the device's quad mode with one command chosen by the toggle flag, then reads the
 * status register once and logs it. With toggle false, Run sends the command labelled Enable Quad
 * Mode. With toggle true, it swaps in the command labelled Disable Quad Mode, whose other
 * parameters also differ. A failed mode command throws a ViperException before the status read is
 * attempted.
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
    /// Quad mode, enable or disable
    /// </summary>
    [Serializable]
    public class AlgoMx66Xxx59GEnableSpiOrQpi : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoFpgaApiv04 _api;

        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// False selects the enable command and true selects the disable command; the value is
        /// fixed at construction.
        /// </summary>
        private bool _toggle;

        public bool Optional => true;

        public string Name => "Activate or Deactivate Quad Mode";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        public AlgoMx66Xxx59GEnableSpiOrQpi(AlgoFpgaApiv04 api, AlgoMx25AlgorithmSettings parms, bool toggle = false)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _toggle = toggle;
        }

        /// <summary>
        /// Enables quad mode, or disables it when toggled, and logs the status register.
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters quadModeCommand = new SQspiCommandParameters("Enable Quad Mode", 0x35, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);

            // The enable command is built first and then replaced here, so only one of the two is
            // ever sent.
            if (_toggle)
            {
                quadModeCommand = new SQspiCommandParameters("Disable Quad Mode", 0xF5, 0x04, 0x04, 0x04, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);
            }

            // No data bytes accompany the command, and both trailing flags are false, unlike the
            // register write in the clear step.
            spiApiResponse response = _api.WriteCmdFifoData(quadModeCommand, 0, new byte[] { }, false, false);
            if (response.Fail)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, "Activate or Deactivate Quad Mode Error - !!! - Value: " + response.ResponseString);

            SQspiCommandParameters readStatusReg = new SQspiCommandParameters("Read Status Register", 0x05, 0x01, 0x01, 0x01, 0, 0, 0);
            // The status byte is only logged; nothing in Run compares it, so it does not decide
            // whether the step succeeds.
            _api.ReadDataFifo(readStatusReg, 0, 1, 1, out byte[] statusRegisterValue);
            Logger.Info($"Status Register: 0x{statusRegisterValue[0]:X2}");
        }

        /// <summary>
        /// Validate and Test both always return false and add no errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
