using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoCaltatraMx25
{
    /// <summary>
    /// Pre-region operation that reads the security register and refuses a job that has data for
    /// an OTP area the device has already locked: the customer area (data flag 0x02) is locked by
    /// LDSO (bit 1), the factory area (data flag 0x04) by bit 0, each where SecurityRegisterMask
    /// keeps the bit.
    /// </summary>
    [Serializable]
    public class AlgoMx25CheckOtpProtection : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        public AlgoMx25CheckOtpProtection(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public bool Optional => true;

        public string Name => "Check OTP Protection";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        public void Run()
        {
            var readSecurityRegister = new SQspiCommandParameters("Read Security Register", 0x2B, 1, 0, 1, 0, 0, 0);
            spiApiResponse response = _api.ReadDataFifo(readSecurityRegister, 0, 1, 1, out byte[] securityRegister);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.CantReadDevice, "Fail to Read Security Register - " + response.ResponseString);
            }

            byte otpDataFlags = _parms.Ref.OtpDataFlags;
            byte lockBits = (byte)(securityRegister[0] & _parms.SecurityRegisterMask);
            if (((otpDataFlags & 0x02) != 0 && (lockBits & 0x02) != 0) || ((otpDataFlags & 0x04) != 0 && (lockBits & 0x01) != 0))
            {
                throw new ViperException(ErrorCodes.DeviceProtected,
                    $"OTP area is locked - Security Register: 0x{securityRegister[0]:X2} - the job has OTP data (0x{otpDataFlags:X2}) that cannot be programmed");
            }
        }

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
    }
}
