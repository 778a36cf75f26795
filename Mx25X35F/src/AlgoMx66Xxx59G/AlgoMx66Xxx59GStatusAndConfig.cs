/*
 * Programs and checks two device register bytes through the FPGA SPI API. The status register
 * holds the QE choice at bit 6 and the configuration register holds the TB choice at bit 3. For a
 * Program job, Run writes both bytes in one command and then reads each back. A Verify job only
 * reads back and compares, and a Read job just logs both values. VerifyRegister builds the
 * expected bytes with the same formulas as Run, so both places must change together.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66Xxx59G
{
	[Serializable]
	public class AlgoMx66Xxx59GStatusAndConfig : IRun
	{
		private readonly AlgoFpgaApiv04 _api;
		private readonly AlgoMx25AlgorithmSettings _parms;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		public enum QeBitValue
		{
			[Description("0: Quad Disable (Default)")]
			DefaultDisabled = 0x00,
			[Description("1: Quad Enabled")]
			Enabled = 0x01
		}
		public enum TbBitValue
		{
			[Description("0: Top Area Protected (Default)")]
			DefaultTop = 0x00,
			[Description("1: Bottom Area Protected (OTP)")]
			Bottom = 0x01,
		}
		public bool Optional
		{
			get { return true; }
		}
		public string Name
		{
			get { return "Device Register Setup"; }
		}
		public bool ModifiesDevice
		{
			get { return true; }
		}
		public bool RunSerial
		{
			get { return false; }
		}
		public bool Enabled
		{
			get;
			set;
		}
		[Configurable("Status Register QE (Bit: 6)", ConfigurationAccess.RunTime,
			Description = "See Notes for more info... ",
			Presentation = ConfigurationPresentation.TextBox)]
		public QeBitValue QeBit { get; set; }
		[Configurable("Configuration Register TB (Bit: 3)", ConfigurationAccess.RunTime,
			Description = "See Notes for more info... ",
			Presentation = ConfigurationPresentation.TextBox)]
		public TbBitValue TbBit { get; set; }
		public AlgoMx66Xxx59GStatusAndConfig(AlgoFpgaApiv04 api, AlgoMx25AlgorithmSettings algoParameter)
		{
			_api = api;
			_parms = algoParameter;
			// Initialize GUI parameters
			Enabled = true;
			QeBit = QeBitValue.DefaultDisabled;
			TbBit = TbBitValue.DefaultTop;
		}
		public void Run()
		{
			switch (_parms.JobOperation)
			{
				case JobOperation.Program:
				{
					// QE Enabled gives 0x7C and Disabled gives 0x3C. TB Bottom gives 0x0F and Top
					// gives 0x07.
					byte statusRegister = (byte)((int)QeBit << 6 | 0x3C);
					byte configRegister = (byte)((int)TbBit << 3 | 0x07);

					SQspiCommandParameters commandParameters = new SQspiCommandParameters("Write Status and Configuration Register", 0x01, 1, 1, 1, 2, 0, 0, 5, 6, 0xFE, 0, 0xFF);
					// Packs both bytes into the address argument, with the status byte high and
					// the config byte low. For example, 0x7C and 0x0F give 0x7C0F.
					spiApiResponse apiResponse = _api.WriteCmdFifoData(commandParameters, (uint)(configRegister + (statusRegister * 256)), new byte[0], true, true);

					if (apiResponse.Fail)
					{
						throw new ViperException(ErrorCodes.AlgoProgrammingFailed, "Program Status and Configuration Register Error - !!! - Value: " + apiResponse.ResponseString);
					}

					VerifyRegister();
					break;
				}
				case JobOperation.Verify:
				{
					VerifyRegister();
					break;
				}
				case JobOperation.Read:
				{
					SQspiCommandParameters commandParameters = new SQspiCommandParameters("Read Status Register", 0x05, 1, 1, 1, 0, 0, 0);
					byte[] buffer;
					spiApiResponse apiResponse = _api.ReadDataFifo(commandParameters, 0, 1, 1, out buffer);
					if (apiResponse.Fail)
					{
						throw new ViperException(ErrorCodes.AlgoVerificationFailed, "Read Status Register Error - !!! - Value : " + apiResponse.ResponseString);
					}

					Logger.Info($"Status Register Value: {buffer[0]:X2}");

					commandParameters = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 1, 1, 0, 0, 0);
					apiResponse = _api.ReadDataFifo(commandParameters, 0, 1, 1, out buffer);
					if (apiResponse.Fail)
					{
						throw new ViperException(ErrorCodes.AlgoVerificationFailed, "Read Configuration Register Error - !!! - Value : " + apiResponse.ResponseString);
					}

					Logger.Info($"Configuration Register Value: {buffer[0]:X2}");
					break;
				}
			}
		}

		/// <summary>
		/// Compares each whole byte, so any bit other than QE or TB that differs from the fixed
		/// pattern also fails. The status register is checked before the configuration register is
		/// read.
		/// </summary>
		private void VerifyRegister()
		{
			// Verify the Status Register
			byte statusRegister = (byte)((int)QeBit << 6 | 0x3C);
			SQspiCommandParameters commandParameters = new SQspiCommandParameters("Read Status Register", 0x05, 1, 1, 1, 0, 0, 0);
			byte[] buffer;
			spiApiResponse apiResponse = _api.ReadDataFifo(commandParameters, 0, 1, 1, out buffer);
			if (apiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.AlgoVerificationFailed, "Verify Status Register Error - !!! - Value : " + apiResponse.ResponseString);				
			}

			if (buffer[0] != statusRegister)
			{
				throw new ViperException(ErrorCodes.AlgoVerificationMismatch, $"Verify Status Register Error  - !!! - Expected: 0x{(statusRegister):X2}, Actual 0x{buffer[0]:X2}");
			}

			Logger.Info($"Status Register Value: 0x{buffer[0]:X2}");

			// Verify the Configuration Register
			byte configRegister = (byte)((int)TbBit << 3 | 0x07);
			commandParameters = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 1, 1, 0, 0, 0);
			apiResponse = _api.ReadDataFifo(commandParameters, 0, 1, 1, out buffer);
			if (apiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.AlgoVerificationFailed,
					"Verify Configuration Register Error - !!! - Value : " + apiResponse.ResponseString);
			}

			if (buffer[0] != configRegister)
			{
				throw new ViperException(ErrorCodes.AlgoVerificationMismatch, $"Verify Configuration Register Error  - !!! - Expected: 0x{(configRegister):X2}, Actual 0x{buffer[0]:X2}");
			}

			Logger.Info($"Configuration Register Value: 0x{buffer[0]:X2}");
		}

		/// <summary>
		/// Always reports success without adding errors, because both choices come from fixed
		/// enums.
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
	}
}
