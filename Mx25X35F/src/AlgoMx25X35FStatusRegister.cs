using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlbeRo.Logger;
using AlbeRo.LumenX.Utilities;

namespace Mx25X35F
{
	/// <summary>
	/// Status register
	/// </summary>
	[Serializable]
	public class AlgoMx25X35FStatusRegister : IRun
	{
		#region Fields

		/// <summary>
		/// Bits in the initial value must stay set in any value the user configures.
		/// </summary>
		private byte _defaultValue;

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
		#endregion

		#region Constructors

		/// <summary>
		/// Instantiates a new instance of the <see cref="AlgoMx25X35FStatusRegister"/>
		/// </summary>
		/// <param name="api"></param>
		/// <param name="parameter"></param>
		/// <param name="initValue"></param>
		public AlgoMx25X35FStatusRegister(IAlgoFpgaV04 api,AlgoMx25AlgorithmSettings parameter, byte initValue = 0)
		{
			_api = api;
			_parms = parameter;

			Enabled = true;

			StatusReg = initValue;
			_defaultValue = initValue;
		}

		#endregion

		#region Public Methods

		/// <inheritdoc/>
		public void Run()
		{
			if (_parms.Wren2CommandEnabled)
			{
				// Enable WREN2 Command
				_api.EnableWren2();
			}

			switch (_parms.JobOperation)
			{
				case JobOperation.Program:
					// Single-byte status write. The configuration register is not sent.
					SQspiCommandParameters wrsr = new(@"Write Status Register", 0x01, 1, 0, 1, 0, 0, 0, 0x05, 0x06, 0b1111_1111_1111_1111_1111_1111_1111_1110, 0x00U, 0xFFFFFFFF);

					// Write the Status register and specify clear write or protect
					var response = _api.WriteCmdFifoData(wrsr, 0x00, new byte[] { StatusReg }, true);

					if (response.Fail)
					{
						// Failure
						throw new ViperException(ErrorCodes.SPIAlgo_RegisterWriteFailed, $" Failed to write Status Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
					}

					VerifyStatusRegister();
					break;
				case JobOperation.Verify:
					VerifyStatusRegister();
					break;
				case JobOperation.Read:
					SQspiCommandParameters readRegister = new("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);

					// Read Back status Register
					_api.ReadDataFifo(readRegister, 0x0, 1, 1, out byte[] returnBuffer);
					Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", returnBuffer));
					// The device value replaces the configured StatusReg.
					StatusReg = returnBuffer[0];
					break;
			}

		}

		private void VerifyStatusRegister()
		{
			SQspiCommandParameters readRegister = new("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);

			// Read Back Status Register
			_api.ReadDataFifo(readRegister, 0x0, 1, 1, out byte[] returnBuffer);
			Logger.Info(_api.CreateStringFromBuffer("Status Register value from device: ",returnBuffer));

			// Make sure Status Register Programmed value is same as Device Register value
			if (StatusReg != returnBuffer[0])
			{
				throw new ViperException(ErrorCodes.DeviceVerificationFailed, $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{returnBuffer[0]:X} ");
			}
		}

		/// <summary>
		/// Validate Status value is within budget
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			bool failed = false;

			// Validate Status register value
			if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
			{
				errors.Add(new DriverValidationError(200, String.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg, _parms.StatusRegisterMask)));
				failed = true;
			}

			if ((StatusReg & _defaultValue) != _defaultValue)
			{
				errors.Add(new DriverValidationError(200, String.Format("Invalid value in Status Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", StatusReg, _defaultValue)));
				failed = true;
			}

			// This feeds the security step's WPSEL check on bits 0x3C. It is stored even when
			// validation failed.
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
