/*
 * Clears the device's status and configuration registers in a single write, then reads each one
 * back and checks it against the expected clear value. Run first writes both bytes. It then reads
 * the security register to choose a mask that hides some status bits from the check, and compares
 * status before configuration. Any failed transfer or mismatch throws a ViperException and ends
 * the sequence, so the optional WREN2 enable at the end runs only after both registers have
 * verified.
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
	[Serializable]
	public class AlgoMx25X35FClearStatusAndConfig : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private IAlgoFpgaV04 _api;
		private AlgoCaltatraMx25.AlgoMx25AlgorithmSettings _parms;
		/// <summary>
		/// Mask applied to the status readback. It starts at 0xFF here, and every Run recomputes it
		/// from bit 7 of the security register.
		/// </summary>
		private byte _statusRegOtpBitMask;
		private byte _statusRegClearValue;
		private byte _configRegClearValue;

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

		public AlgoMx25X35FClearStatusAndConfig(IAlgoFpgaV04 api, AlgoCaltatraMx25.AlgoMx25AlgorithmSettings parms, byte statusRegClearValue = 0x00, byte configRegClearValue = 0x00)
		{
			_api = api;
			_parms = parms;
			Enabled = true;

			// Both clear values default to 0x00. They are sent status byte first, then
			// configuration byte.
			_statusRegClearValue = statusRegClearValue;
			_configRegClearValue = configRegClearValue;
			_statusRegOtpBitMask = 0xFF;
		}

		public void Run()
		{
			var cmdParms = new SQspiCommandParameters("Write Status and Configuration Register", 0x01U, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE);
			var resp = _api.WriteCmdFifoData(cmdParms, 0, new byte[] { _statusRegClearValue, _configRegClearValue }, true, true);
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

			// When bit 7 of the security register is set, only bits 6, 1 and 0 of the status
			// register (mask 0x43) are compared. For example, a readback of 0x3C masks to 0x00 and
			// matches a clear value of 0x00.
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
			Logger.Info($"Status Register value from device: {statusData[0]:X2}");
			
			// The readback is also ANDed with the settings' StatusRegisterMask, but the error
			// message shows the raw byte, so Actual can differ from Expected in bits the check
			// ignores.
			if (_statusRegClearValue != (statusData[0] & _parms.StatusRegisterMask & _statusRegOtpBitMask))
			{
				throw new ViperException(ErrorCodes.ERR_EEPROM_WRITE_FAILED, $"Status Register - Bit:[7-0] - Expected:0x{_statusRegClearValue:X2} - Actual:0x{statusData[0]:X2} ");
			}

			// Configuration register mask is 0xF7 to avoid verification failure due to OTP bit
			cmdParms = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 0, 1, 0, 0, 0);
			var configResp = _api.ReadDataFifo(cmdParms, 0, 1, 1, out byte[] configData);
			if (configResp.Fail)
			{
				throw new ViperException(ErrorCodes.ERR_SPI_READ_ERROR, "Fail to Read Configuration Register - " + configResp.ResponseString);
			}
			Logger.Info($"Configuration Register value from device: {configData[0]:X2}");
			
			// Configuration is checked the same way. With ConfigurationRegisterMask 0xFF, a
			// readback of 0x08 masks to 0x00 and passes a 0x00 clear value.
			if (_configRegClearValue != (configData[0] & _parms.ConfigurationRegisterMask & 0xF7))
			{
				throw new ViperException(ErrorCodes.ERR_EEPROM_WRITE_FAILED, $"Configuration Register - Bit:[7-0] - Expected:0x{_configRegClearValue:X2} - Actual:0x{(configData[0] & 0xF7):X2} ");
			}

			// Enable WREN2 command for MX25 device
			if (_parms.Wren2CommandEnabled)
			{
				_api.EnableWren2(1, 65, 0, 0, 0);
			}
		}

		/// <summary>
		/// Performs no checks: it adds nothing to errors and returns false.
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
