/*
 * Run writes a single clear byte to the status register and reads the security register to choose
 * a mask for bit 7. It then reads the status register back and compares the masked value with the
 * clear value. Any failed transfer or mismatch throws a ViperException before WREN2 is touched.
 * The mask field is shared state: Run sets it between the security read and the status comparison.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using ViperExceptions;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoDioBase;
using AlbeRo.Logger;

namespace Mx25X35F
{
	/// <summary>
	/// Same as the combined clear step, but writes and checks only the status register.
	/// </summary>
	[Serializable]
	public class AlgoMx25X35FClearStatusRegister : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private IAlgoFpgaV04 _api;
		private AlgoCaltatraMx25.AlgoMx25AlgorithmSettings _parms;
		/// <summary>
		/// Run assigns this in both branches after the security read, so a value from an earlier
		/// run never carries into the next comparison.
		/// </summary>
		private byte _statusRegOtpBitMask;
		private byte _statusRegClearValue;

		public bool Optional
		{
			get { return true; }
		}

		public string Name
		{
			get { return "Clear Device Register"; }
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

		/// <summary>
		/// A non-zero clear value passes only if its set bits survive both masks; for example, 0x04
		/// can never match while the OTP mask is 0x43, since 0x04 &amp; 0x43 is 0x00.
		/// </summary>
		public AlgoMx25X35FClearStatusRegister(IAlgoFpgaV04 api, AlgoCaltatraMx25.AlgoMx25AlgorithmSettings parms, byte statusRegClearValue = 0x00)
		{
			_api = api;
			_parms = parms;
			Enabled = true;

			_statusRegClearValue = statusRegClearValue;
			// 0xFF compares every status bit until the security register read shows bit 7 set.
			_statusRegOtpBitMask = 0xFF;
		}

		public void Run()
		{
			// The payload holds only the status byte, unlike the combined step, which sends status
			// and configuration together.
			var cmdParms = new SQspiCommandParameters("Write Status Register", 0x01U, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE);
			var resp = _api.WriteCmdFifoData(cmdParms, 0, new byte[] { _statusRegClearValue }, true, true);
			if (resp.Fail) 
			{
				throw new ViperException(ErrorCodes.ERR_EEPROM_WRITE_FAILED, $" Failed to write Status and Configuration Register - Status: {resp.ResponseValue:X}  ");
			}

			cmdParms = new SQspiCommandParameters("Read Security Register", 0x2B, 1, 0, 1, 0, 0, 0);
			var returnResponse = _api.ReadDataFifo(cmdParms, 0, 1, 1, out byte[] responseData);
			if (returnResponse.Fail)
			{
				throw new ViperException(ErrorCodes.ERR_SPI_READ_ERROR, "Fail to Read Security Register - " + returnResponse.ResponseString);
			}
			// With bit 7 set, status 0x41 and settings mask 0xFF give 0x41 & 0x43 = 0x41, which
			// fails against the default clear value 0x00.
			if ((responseData[0] & 0x80) == 0x80)
			{
				_statusRegOtpBitMask = 0x43;
			}
			else
			{
				_statusRegOtpBitMask = 0xFF;
			}

			cmdParms = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);
			var statusResp = _api.ReadDataFifo(cmdParms, 0, 1, 1, out byte[] statusData);
			if (statusResp.Fail)
			{
				throw new ViperException(ErrorCodes.ERR_SPI_READ_ERROR, "Fail to Read Status Register - " + statusResp.ResponseString);
			}
			Logger.Info(_api.CreateStringFromBuffer("Status Register value from device: ", statusData));

			// Status 0xBC with settings mask 0xFF and OTP mask 0x43 gives 0x00, which matches the
			// default clear value.
			if (_statusRegClearValue != (statusData[0] & _parms.StatusRegisterMask & _statusRegOtpBitMask))
			{
				// Actual shows the raw status byte, so it may include bits the masks excluded from
				// the comparison.
				throw new ViperException(ErrorCodes.ERR_EEPROM_WRITE_FAILED, $"Status Register - Bit:[7-0] - Expected:0x{_statusRegClearValue:X} - Actual:0x{statusData[0]:X} ");
			}

			// Enable WREN2 command for MX25 device
			if (_parms.Wren2CommandEnabled)
			{
				// Reached only when the status register check has passed.
				_api.EnableWren2(1, 65, 0, 0, 0);
			}
		}

		/// <summary>
		/// No errors are ever added here, so this step never reports a configuration problem.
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
