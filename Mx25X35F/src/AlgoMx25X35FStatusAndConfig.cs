using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.LumenX.Utilities;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Mx25X35F
{
	/// <summary>
	/// Status and Configuration register
	/// </summary>
	[Serializable]
	public class AlgoMx25X35FStatusAndConfig : IRun
	{
		#region Fields

		/// <summary>
		/// Default values mark bits the user value must keep set. Validate rejects values that
		/// clear any of them.
		/// </summary>
		private byte _statusRegisterDefault;

		private byte _configRegisterDefault;
		private IAlgoFpgaV04 _api;
		private AlgoMx25AlgorithmSettings _parms;

		#endregion

		#region Properties

		/// <summary>
		/// Allows the user to exclude a test from being run
		/// </summary>
		public bool Optional => true;

		/// <summary>
		/// Gets the plug-in name
		/// </summary>
		public string Name => "Device Register Setup";

		/// <summary>
		/// Determines if the plug-in modifies the device
		/// </summary>
		public bool ModifiesDevice => true;

		/// <summary>
		/// Determines if this operation must be run serially on multiple device, true to run serially, false if not.
		/// </summary>
		public bool RunSerial => false;

		/// <summary>
		/// Indicates whether plug-in will be run
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets value for setting status value
		/// </summary>
		[Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.CompileTime, "See Notes for more info... ", ConfigurationPresentation.Hex)]
		public byte StatusReg { get; set; }

		/// <summary>
		/// Gets or sets value for setting configuration value
		/// </summary>
		[Configurable("Configuration Register (Bit: 7-0)", ConfigurationAccess.CompileTime, "See Notes for more info... ", ConfigurationPresentation.Hex)]
		public byte ConfigurationReg { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Instantiates a new instance of the <see cref="AlgoMx25X35FStatusAndConfig"/>
		/// </summary>
		/// <param name="api"></param>
		/// <param name="algoParameter"></param>
		/// <param name="defaultStatusReg"></param>
		/// <param name="defaultConfigReg"></param>
		public AlgoMx25X35FStatusAndConfig(IAlgoFpgaV04 api,AlgoMx25AlgorithmSettings algoParameter, byte defaultStatusReg = 0, byte defaultConfigReg = 0)
		{
			_api = api;
			
			_parms = algoParameter;
			Enabled = true;

			StatusReg = defaultStatusReg;
			_statusRegisterDefault = defaultStatusReg;

			ConfigurationReg = defaultConfigReg;
			_configRegisterDefault = defaultConfigReg;
		}

		#endregion

		#region Public Methods

		/// <inheritdoc/>
		public void Run()
		{
			// WREN2 is enabled before any job operation, including read and verify.
			if (_parms.Wren2CommandEnabled)
			{
				// Enable WREN2 Command
				_api.EnableWren2();
			}
			
			switch (_parms.JobOperation)
			{
				case JobOperation.Program:
					// Write the Status and configuration register and specify clear write or protect
					SQspiCommandParameters wrsr = new(@"Write Status and Configuration Register", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0b1111_1111_1111_1111_1111_1111_1111_1110, 0x00U, 0xFFFFFFFF);

					// One command carries both bytes, status first and then configuration.
					var response = _api.WriteCmdFifoData(wrsr, 0x00, new byte[] { StatusReg, ConfigurationReg }, true);

					if (response.Fail)
					{
						// Failure
						throw new ViperException(ErrorCodes.SPIAlgo_RegisterWriteFailed, $" Failed to write Status and Configuration Register - Status: {response.ResponseValue:X8} - {response.ResponseString} ");
					}

					VerifyRegister();
					break;
				case JobOperation.Verify:
					VerifyRegister();
					break;
				case JobOperation.Read:
					SQspiCommandParameters readStatusRegister = new("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);
					// Read Back Register
					var readResponse = _api.ReadDataFifo(readStatusRegister, 0x0, 1, 1, out byte[] returnBuffer);
					if (readResponse.Fail)
					{
						// Failure
						throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, "Fail to Read Status Register - " + readResponse.ResponseString);
					}

					Logger.Info($"Read - Status Register: {returnBuffer[0]:X2}");

					// Read-back values overwrite the configured properties, so the read results
					// become the step's values.
					StatusReg = returnBuffer[0];

					SQspiCommandParameters readConfigurationRegister = new("Read Configuration Register", 0x15, 1, 0, 1, 0, 0, 0);
					// Read Back Configuration Register
					readResponse = _api.ReadDataFifo(readConfigurationRegister, 0x0, 1, 1, out returnBuffer);
					if (readResponse.Fail)
					{
						// Failure
						throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, "Fail to Read Configuration Register - " + readResponse.ResponseString);
					}

					Logger.Info($"Read - Configuration Register: {returnBuffer[0]:X2}");
					ConfigurationReg = returnBuffer[0];
					break;
			}

		}

		/// <summary>
		/// Verify Registers Programmed on Device
		/// </summary>
		private void VerifyRegister()
		{
			// Readback Status Register
			SQspiCommandParameters readStatusRegister = new("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);
			// Read Back Register
			var readResponse = _api.ReadDataFifo(readStatusRegister, 0x0, 1, 1, out byte[] returnBuffer);
			if (readResponse.Fail)
			{
				// Failure
				throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, "Fail to Read Status Register - " + readResponse.ResponseString);
			}

			Logger.Info($"Status Register values from device: {returnBuffer[0]:X2}");

			// Make sure Status Register Programmed value is same as Device Register value
			if (StatusReg != returnBuffer[0])
			{
				throw new ViperException(ErrorCodes.DeviceVerificationFailed, $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X2} - Actual:0x{returnBuffer[0]:X2} ");
			}

			SQspiCommandParameters readConfigurationRegister = new("Read Configuration Register", 0x15, 1, 0, 1, 0, 0, 0);
			// Read Back Configuration Register
			readResponse = _api.ReadDataFifo(readConfigurationRegister, 0x0, 1, 1, out returnBuffer);
			if (readResponse.Fail)
			{
				// Failure
				throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, "Fail to Read Configuration Register - " + readResponse.ResponseString);
			}

			Logger.Info($"Configuration Register value from device: {returnBuffer[0]:X2}");

			// Make sure Configuration Register Programmed value is same as Device Register value
			if ((ConfigurationReg & _parms.ConfigurationRegisterMask) != (returnBuffer[0] & _parms.ConfigurationRegisterMask))
			{
				throw new ViperException(ErrorCodes.DeviceVerificationFailed, $"Configuration Register - Bit:[7-0] - Expected:0x{(ConfigurationReg & _parms.ConfigurationRegisterMask):X2} - Actual:0x{(returnBuffer[0] & _parms.ConfigurationRegisterMask):X2} ");
			}
		}

		/// <summary>
		/// Validate if status value and config value are within their budget
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			bool failed = false;

			// Validate Status register value
			if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
			{
				errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg, _parms.StatusRegisterMask)));
				failed = true;
			}

			// Bits already set in the default must stay set. Example: default 0x40 with value 0x3C
			// fails.
			if ((StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
			{
				errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", StatusReg, _statusRegisterDefault)));
				failed = true;
			}

			// Validate Configuration Register Value
			if ((ConfigurationReg | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
			{
				errors.Add(new DriverValidationError(201, string.Format("Invalid value in Configuration Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", ConfigurationReg, _parms.ConfigurationRegisterMask)));
				failed = true;
			}

			if ((ConfigurationReg & _configRegisterDefault) != _configRegisterDefault)
			{
				errors.Add(new DriverValidationError(200, String.Format("Invalid value in Configuration Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", ConfigurationReg, _configRegisterDefault)));
				failed = true;
			}

			// The status value is published for the security step's WPSEL check. This happens even
			// when validation failed.
			_parms.StatusRegisterValue = StatusReg;

			return failed;
		}

		/// <inheritdoc/>
		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}

		/// <inheritdoc/>
		public byte[] GetData(byte[] dat)
		{
			return null;
		}

		/// <inheritdoc/>
		public byte[] PutData(byte[] dat)
		{
			return null;
		}

		/// <inheritdoc/>
		public string Get(string msg)
		{
			return null;
		}

		/// <inheritdoc/>
		public string Put(string cmd)
		{
			return null;
		}

		#endregion
		/// <inheritdoc/>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
	}
}
