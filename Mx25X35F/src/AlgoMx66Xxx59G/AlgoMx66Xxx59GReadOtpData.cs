/*
 * Reads 1024 bytes from the device's secured OTP area and stores them in the settings as UniqueId.
 * Run enters secured OTP mode, reads, and then sends the exit command. The read failure and the
 * wrong-length case each send that exit command themselves before throwing. The settings are
 * updated only after a full 1024-byte read, and this happens before the final exit command is
 * sent.
 */
using AlgoApi;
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
    /// Enter or exit secured otp and read data
    /// </summary>
    [Serializable]
    public class AlgoMx66Xxx59GReadOtpData : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoFpgaApiv04 _api;

        private AlgoMx25AlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "Read Secured OTP Data";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        public AlgoMx66Xxx59GReadOtpData(AlgoFpgaApiv04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// Reads the secured OTP area and stores it as the unique id.
        /// </summary>
        public void Run()
        {
            // The enter command carries no data bytes; if it fails, Run throws before any read or
            // exit command is sent.
            SQspiCommandParameters enterSecOtp = new SQspiCommandParameters("Enter Secured OTP", 0xB1, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);
            spiApiResponse response = _api.WriteCmdFifoData(enterSecOtp, 0, new byte[] { }, false, false);
            if (response.Fail)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, "Enter Secured OTP Error - !!! - Value: " + response.ResponseString);

            //Read Data from Security OTP
            SQspiCommandParameters readSecOtp = new SQspiCommandParameters("Read", 0x03, 0x01, 0x01, 0x01, 0x04, 0x00, 0x00);
            // All 1024 bytes are requested in one transfer; the length check below confirms that
            // count.
            response = _api.ReadDataFifo(readSecOtp, 0, 1, 1024, out byte[] data);
            if (response.Fail)
            {
                // The exit command's own response is ignored here, so the read error is the one
                // that gets reported.
                _api.WriteCmdFifoData(new SQspiCommandParameters("Exit Secured OTP", 0xC1, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF), 0, new byte[] { }, false, false);
                throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, "Read OTP Error - !!! - Value: " + response.ResponseString);
            }

            if (data.Length != 1024)
            {
                _api.WriteCmdFifoData(new SQspiCommandParameters("Exit Secured OTP", 0xC1, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF), 0, new byte[] { }, false, false);
                throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, $"Read OTP Error - Unexpected length of data - Expected: 1024, Actual: {data.Length}");
            }

            // Assigned before the exit command, so UniqueId keeps the data even if the exit below
            // fails and throws.
            _parms.UniqueId = data;

            // Exits the OTP area. A failed read above exits it before it throws.
            SQspiCommandParameters exitSecOtp = new SQspiCommandParameters("Exit Secured OTP", 0xC1, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);
            response = _api.WriteCmdFifoData(exitSecOtp, 0, new byte[] { }, false, false);
            if (response.Fail)
                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, "Exit Secured OTP Error - !!! - Value: " + response.ResponseString);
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
