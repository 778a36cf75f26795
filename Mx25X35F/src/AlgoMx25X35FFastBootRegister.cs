/*
 * Programs, verifies or reads a four-byte FastBoot register, depending on the job operation in the
 * shared settings. Program erases the register, writes the configured bytes and reads them back
 * through VerifyRegister. Verify only reads back and compares. Read copies the device's value into
 * FastBootRegister, and any other job operation does nothing. Validate enforces the rule the other
 * paths rely on: the configured value must be exactly four bytes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ViperExceptions;
using AlgoDioBase;
using AlgoApi;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.LumenX.Utilities;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase;
using AlbeRo.Viper.DriverBase.Driver;

namespace Mx25X35F
{
    [Serializable]
	public class AlgoMx25X35FFastBootRegister : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private IAlgoFpgaV04 _api;
		private AlgoCaltatraMx25.AlgoMx25AlgorithmSettings _parms;

        public bool Optional
		{
			get { return true; }
		}

		public string Name
		{
		    get { return "FastBoot Register Setup"; }
		}

		public bool ModifiesDevice
		{
			get { return true; }
		}

		public bool RunSerial
		{
			get { return false; }
		}

        public bool Enabled { get; set; }

        [Configurable("FastBoot Register (Bit: 31-0)",
            Access = ConfigurationAccess.ReadWrite,
            Description =
                "See Notes for more info... ",
            Presentation = ConfigurationPresentation.PartNumberHexBinary)]
        public byte[] FastBootRegister { get; set; }

        public AlgoMx25X35FFastBootRegister(IAlgoFpgaV04 api, AlgoCaltatraMx25.AlgoMx25AlgorithmSettings algoParameter)
		{
			_api = api;
            _parms = algoParameter;
            Enabled = true;

			// The default of four 0xFF bytes passes Validate.
			FastBootRegister = new byte [] { 0xFF, 0xFF, 0xFF, 0xFF };
		}

		public void Run()
		{
            switch(_parms.JobOperation)
            {
                case JobOperation.Program:
                    // The erase runs before programming and sends no data bytes. If it fails, the
                    // throw means nothing gets written.
                    var cmdParms = new SQspiCommandParameters("FastBoot Erase", 0x18, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                    var resp = _api.WriteCmdFifoData(cmdParms, 0, new byte[] { }, true, true);
                    if (resp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ERR_EEPROM_WRITE_FAILED,
                            $" Failed to Erase FastBoot Register - Status:0x{resp.ResponseValue:X8} - {resp.ResponseString}  ");
                    }

                    cmdParms = new SQspiCommandParameters("FastBoot Programming", 0x17, 1, 0, 1, 0, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                    // Sends FastBootRegister as it stands; this method does not check its length.
                    resp = _api.WriteCmdFifoData(cmdParms, 0, FastBootRegister, true, true);
                    if (resp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ERR_EEPROM_WRITE_FAILED,
                            $" Failed to write FastBoot Register - Status:0x{resp.ResponseValue:X8} - {resp.ResponseString}  ");
                    }

                    VerifyRegister();
                    break;
                case JobOperation.Verify:
                    VerifyRegister();
                    break;
                case JobOperation.Read:
                    cmdParms = new SQspiCommandParameters("Read FastBoot Register", 0x16, 1, 0, 1, 0, 0, 0);
                    // Four bytes are requested, matching the 31-0 bit range named in the
                    // configuration label.
                    var readResp = _api.ReadDataFifo(cmdParms, 0, 1, 4, out byte[] responseData);
                    if (readResp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ERR_EEPROM_READ_FAILED,
                            $" Failed to read FastBoot Register - Status:0x{readResp.ResponseValue:X8} - {readResp.ResponseString}  ");
                    }
                    Logger.Info(_api.CreateStringFromBuffer("FastBoot Register values from device: ", responseData));
                    // Replaces the array reference rather than copying into the existing array.
                    FastBootRegister = responseData;
                    break;
            }
        }

		private void VerifyRegister()
		{
			var cmdParms = new SQspiCommandParameters("Read FastBoot Register", 0x16, 1, 0, 1, 0, 0, 0);
			var readResp = _api.ReadDataFifo(cmdParms, 0, 1, 4, out byte[] responseData);
			if (readResp.Fail)
			{
				throw new ViperException(ErrorCodes.ERR_EEPROM_READ_FAILED,
					$" Failed to read FastBoot Register - Status:0x{readResp.ResponseValue:X8} - {readResp.ResponseString}  ");
			}
			Logger.Info(_api.CreateStringFromBuffer("FastBoot Register values from device: ", responseData));
			// SequenceEqual compares length and every byte in order. A configured value whose
			// length differs from the readback therefore fails, even when the shared bytes match.
			if (!FastBootRegister.SequenceEqual(responseData))
			{
				throw new ViperException(ErrorCodes.ERR_EEPROM_READ_FAILED,
					$"FastBoot Register - Bit:[31-0] - {_api.CreateStringFromBuffer("Expected: ", FastBootRegister)} - {_api.CreateStringFromBuffer("Actual: ", responseData)} ");
			}
		}

		public bool Validate(Collection<DriverValidationError> errors)
		{
            bool bRetCode = false;

			// Returns true when an error was added and false otherwise. For example, a two-byte
			// value adds error 200 reporting a length of 2.
			if(FastBootRegister.Length != 4)
			{
				errors.Add(new DriverValidationError(200, $"Invalid FastBoot Register definition length, FastBoot Register definition must be 4 bytes in length. Current FastBoot register definition length: {FastBootRegister.Length}"));
                bRetCode = true;
            }

            return bRetCode;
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
