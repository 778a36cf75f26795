/*
 * Handles the lock register for the Security Settings step. Program optionally writes a lock-down
 * value and then verifies, Verify only compares the device against the configured value, and Read
 * only logs the register. The configured LockRegister value, one of two enum members, drives both
 * the write and the comparison. Failed transfers and mismatches throw a ViperException, and any
 * other job operation does nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using AlgoApi;
using ViperExceptions;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoDioBase;
using AlbeRo.Logger;

namespace Mx25X35F
{
	[Serializable]
	public class AlgoMx25X35FLockRegister : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private IAlgoFpgaV04 _api;
		private AlgoCaltatraMx25.AlgoMx25AlgorithmSettings _parms;
		/// <summary>
		/// The same read command is shared by the read path and VerifyLockRegister.
		/// </summary>
		private byte _readLockRegCommand = 0x2D;

		public bool Optional
		{
			get { return true; }
		}

		public string Name
		{
			get { return "Security Settings"; }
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
		/// Each enum value is the exact byte that is written and expected. The Description strings
		/// are the labels offered for the list-box selection.
		/// </summary>
		public enum LockRegisterProtectionValue
		{
			[Description("0xFF: Solid Protection Bits Unlocked (default)")]
			DefaultSolidProtection = 0xFF,
			[Description("0xBF: Lock Down Solid Protection Bits")]
			LockDownSpb = 0xBF,
		}

		[Configurable("Lock Register Selection",
			Access = ConfigurationAccess.ReadWrite,
			Description =
				"See Notes for more info... ",
			Presentation = ConfigurationPresentation.ListBox)]
		[DependentConfigurable("Write Protection Select (0x80)",
		  Condition.DependentNotConditional, true)]
		public LockRegisterProtectionValue LockRegister { get; set; }

		public AlgoMx25X35FLockRegister(IAlgoFpgaV04 api, AlgoCaltatraMx25.AlgoMx25AlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;
			Enabled = true;

			LockRegister = LockRegisterProtectionValue.DefaultSolidProtection;
		}

		public void Run()
		{
			switch(_parms.JobOperation)
            {
				// This command is used to lock down the solid protection register array bits.
				case JobOperation.Program:
					// Only LockDownSpb triggers a write. With the default 0xFF, Program writes
					// nothing and only checks that the device already reads 0xFF.
					if (LockRegister == LockRegisterProtectionValue.LockDownSpb)
                    {
						var cmdParms = new SQspiCommandParameters("Write Lock Register", 0x2C, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE);
						// The two bytes sent are the selected value (for example 0xBF), followed
						// by a fixed 0xFF.
						var resp = _api.WriteCmdFifoData(cmdParms, 0, new byte[] { (byte)LockRegister, 0xFF }, true, true);
						if (resp.Fail)
						{
							throw new ViperException(ErrorCodes.ERR_EEPROM_WRITE_FAILED, $" Failed to write Lock Register - Status:0x{resp.ResponseValue:X8} - {resp.ResponseString}  ");
						}
					}
					VerifyLockRegister();
					break;
				case JobOperation.Verify:
					VerifyLockRegister();
					break;
				case JobOperation.Read:
					var readCmdParms = new SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 1, 0, 1, 0, 0, 0);
					// Read logs responseData[1] before responseData[0]. Unlike the FastBoot step,
					// it does not store what it read into LockRegister.
					var readResp = _api.ReadDataFifo(readCmdParms, 0, 1, 2, out byte[] responseData);
					if (readResp.Fail)
					{
						throw new ViperException(ErrorCodes.ERR_SPI_READ_ERROR, "Fail to Read Lock Register - " + readResp.ResponseString);
					}
					Logger.Info($"Read - Lock Register: {responseData[1]:X2} {responseData[0]:X2}");
					break;
			}
		}

		private void VerifyLockRegister()
		{
			var cmdParms = new SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 1, 0, 1, 0, 0, 0);
			var readResp = _api.ReadDataFifo(cmdParms, 0, 1, 2, out byte[] responseData);
			if (readResp.Fail)
			{
				throw new ViperException(ErrorCodes.ERR_SPI_READ_ERROR, "Fail to Read Lock Register - " + readResp.ResponseString);
			}
			Logger.Info($"Lock Register value from device: {responseData[1]:X2} {responseData[0]:X2}");

			// Only the first byte of the two-byte readback is compared; the second is logged but
			// never checked. For example, LockDownSpb passes when the first byte reads 0xBF.
			if ((byte)LockRegister != responseData[0])
			{
				throw new ViperException(ErrorCodes.ERR_EEPROM_READ_FAILED, $"Verify Lock Register - Bit:[7-0] - Expected:0x{(byte)LockRegister:X2} - Actual:0x{responseData[0]:X2} ");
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
