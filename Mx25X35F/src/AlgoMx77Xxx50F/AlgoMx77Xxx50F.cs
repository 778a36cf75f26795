/*
 * Describes one serial flash part and builds its job steps. It also checks or reads the part's
 * security register after the regions are done. The constructor sets fixed device values. Init
 * turns them into a shared settings object, Flash and OTP regions, and pre, post and erase
 * operations, all sharing FpgaApiV04 and Parameters. ConstructOperationQueue turns the chosen job
 * and enabled region indices into an ordered queue, and sets Parameters.JobOperation, which the
 * security register step reads when it runs. Init must run before ConstructOperationQueue, because
 * the queue reads PreRegionOperations by position and uses EraseOperation and
 * PostRegionOperations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ViperExceptions;
using AlgoApi;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Algo;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

namespace Mx25X35F.AlgoMx77Xxx50F
{
	/// <summary>
	/// Device algorithm for one part. The constructor holds static data, Init builds the objects
	/// and the override methods decide what runs for a job.
	/// </summary>
	public class AlgoMx77Xxx50F : AlgoMx25
	{
		/// <summary>
		/// Assigned only in Init, so it is null until Init has run.
		/// </summary>
		[MemoryRegion("OTP")]
		public AlgoMx25Otp Otp { get; set; }

		/// <summary>
		/// Only plain values are set here; adapter and part name lists are built from their strings
		/// in Init.
		/// </summary>
		public AlgoMx77Xxx50F()
		{
			Name = "Macronix Support";
			DriverFeature = "Standard Support";
			Keywords = "Serial Flash Memory";
			Manufacturer = ManufacturerList.Macronix;
			AlgoTypeVersion = 1;
			Version = 1;
			AlgoFlavor = 0;
			DeviceId = 24037;
			MemorySize = "128-Mbit";
			DeviceMenuName = "MX77L12850FZ4I40";
			PartNamesString = "MX77L12850FZ4I40";
			DevicePackage = "WSON8";
			AdapterListString = "120104";
			ChipId = new byte[] { 0xc2, 0x75, 0x18 };
			// 65536 pages of 256 bytes (PageSize) give 16,777,216 bytes, which is the 128-Mbit in
			// MemorySize.
			NumUserPages = 65536;
			IoVoltage = VoltageLevel.V3v3;
			// Computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must stay
			// after those four assignments.
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
			PageSize = 256;
			ClockSpeed = ClockFrequency.F40MHz;
			InitTimeoutMs = 3000;
			BusyTimeoutMs = 500;
			// Text shown with the device. The bit positions here are the ones the register masks
			// in Init select.
			FootNotes = "Register definition:\nStatus Register 1: B7 - B0\n  Bit        Name                              Settings:\n   6         Quad Enable                       1: Enabled (default) (cannot be changed)\n  5-2        Block Protection Bits[3:0]        See Protected Area table\n\nConfiguration Register: B7 - B0\n  Bit        Name                              Settings:\n   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)\n\nSecurity Register: B7 - B0\n  Bit        Name                              Settings:\n   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)\n\nAdditional Notes: \n   The first 128 bits of the OTP Area may have been programmed with a unique identification number by the factory.\n   If the device has been programmed with a unique identification number, programming of the first 128 bits of the OTP area must be avoided";
			PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };
			AlgoVersioning = new AlgoVersioning("spi_V04");
		}

		public override void Init()
		{
			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
			// The as cast yields null when FpgaApi is another type, and every region and operation
			// below receives this same field.
			FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

			// The Flash region gets all three command sets. The OTP region reuses the dual read
			// and the program set.
			SQspiCommandParameters fastReadDualParms = new SQspiCommandParameters("Fast Read Dual", 59, 1, 1, 2, 3, 0, 8);
			SQspiCommandParameters fastReadQuadParms = new SQspiCommandParameters("Fast Read Quad", 107, 1, 1, 4, 3, 0, 8);
			SQspiCommandParameters pageProgramParms = new SQspiCommandParameters("Page Programming Quad", 56, 1, 4, 4, 3, 0, 0, 5, 6, 0xfc, 0, 255);

			// One settings object shared by every region and operation built below.
			// StatusRegisterMask 0x7C keeps bits 6 to 2 (64+32+16+8+4), SecurityRegisterMask 0x02
			// keeps bit 1 and ConfigurationRegisterMask 0x08 keeps bit 3, matching the FootNotes.
			Parameters = new AlgoMx25AlgorithmSettings(this)
			{
				DutId = DutId,
				PageSize = PageSize,
				OtpPageSize = 16,
				NumUserPages = NumUserPages,
				ClockSpeed = ClockSpeed,
				DataWidth = DataWidth,
				DataMode = DataMode,
				IoVoltage = IoVoltage,
				InitTimeoutMs = InitTimeoutMs,
				BusyTimeoutMs = BusyTimeoutMs,
				EraseTimeoutMs = EraseTimeoutMs,
				ChipId = ChipId,
				BlankState = BlankState,
				StatusRegisterMask = 0x7C,
				SecurityRegisterMask = 0x02,
				ConfigurationRegisterMask = 0x08
			};

			/***** Memory Regions *****/
			IDictionary<string, string> crc32FuncParams = new Dictionary<string, string>();

			FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, crc32FuncParams, FpgaApiV04, Parameters, fastReadDualParms, fastReadQuadParms, pageProgramParms);
			MemoryRegions.Add(FlashCrc32);

			IDictionary<string, string> otpFuncParams = new Dictionary<string, string>();
			Otp = new AlgoMx25Otp("4k OTP Area", 32, otpFuncParams, FpgaApiV04, Parameters, fastReadDualParms, pageProgramParms, 0);
			MemoryRegions.Add(Otp);

			/***** Pre and Post Operations *****/
			PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
			PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
			// ConstructOperationQueue takes PreRegionOperations[0], [1] and [2] by position, so
			// these three adds must keep this order: id check, OTP protection check, then clearing
			// status and configuration.
			PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 64, 0));
			// Post operations run after all region steps, status and configuration first, then the
			// security register step.
			PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, 64, 0));
			PostRegionOperations.Add(new AlgoMx77Xxx50FSecurityRegister(FpgaApiV04, Parameters));
			EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);
		}

		/// <summary>
		/// Returns the fixed JSON {"Version":1,"Status":{},"Security":{}} and reads nothing from
		/// the device.
		/// </summary>
		public override string CollectDeviceInfo()
		{
			var factory = new { Version = 1, Status = new { }, Security = new { } };

			return JsonConvert.SerializeObject(factory);
		}

		/// <summary>
		/// Example: a Program job with BlankCheckEraseBlankCheck and regions {0,1} gives id check,
		/// OTP protection check, clear, EraseVerify[1], BlankCheck[0], Erase, EraseVerify[0],
		/// Program[0,1], Verify[0,1], status and configuration, security register. A type other
		/// than Unit or Software gets only the post operations.
		/// </summary>
		public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
		{
			Queue<DriverOperation> driverOperations = new Queue<DriverOperation>();

			int jobProcessEnum = Convert.ToInt32(JobProcessEnum);
			if (type == ExecutionFlowType.Unit)     // First flow
			{
				// Every job other than Program is treated as Verify here. Only Program adds the
				// OTP protection check and the clear step.
				Parameters.JobOperation = jobProcessEnum == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;

				driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));
				if (Parameters.JobOperation == JobOperation.Program)
				{
					driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));
					driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2]));
				}

				int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
				// Erase and blank-check steps come from JobBceProcessEnum: 4, 3 and 2 check the OTP
				// region when it is enabled, 4 the Flash region when it is enabled and 3 and 2 always,
				// and 3, 4 and 1 run EraseOperation. Region 1 (OTP) is checked before region 0
				// (Flash), in the order the regions were added in Init.
				if ((jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.BlankCheck) && enabledRegions.Contains(1))
				{
					driverOperations.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, new int[] { 1 }));
				}

				if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck && enabledRegions.Contains(0))
				{
					driverOperations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 0 }));      // Main block region blank check
				}

				// This step runs as an algorithm, not a region step, and it sits between the OTP
				// check and the Flash check after the erase.
				if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.Erase)
				{
					driverOperations.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
				}

				if ((jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck && enabledRegions.Contains(0)) ||
					jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase ||
					jobBceProcessEnum == (int)JobBceProcess.BlankCheck)
				{
					driverOperations.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, new int[] { 0 }));
				}

				// With no region enabled the Unit flow still queues the id check, erase steps and
				// post operations, but no Program or Verify.
				if (enabledRegions != null && enabledRegions.Length > 0)
				{
					switch (jobProcessEnum)
					{
						case (int)JobProcess.Program:
							driverOperations.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
							driverOperations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
							break;

						case (int)JobProcess.Verify:
							driverOperations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
							break;
					}
				}
			}
			else if (type == ExecutionFlowType.Software)   // Second flow requested
			{
				// The second flow sets JobOperation to Read, which makes post-region operations such
				// as the security register step take their read-only branch.
				Parameters.JobOperation = JobOperation.Read;
				// The second flow needs at least one region and throws otherwise, before any post
				// operation is queued.
				if (enabledRegions != null && enabledRegions.Length > 0)
				{
					driverOperations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
				}
				else
				{
					throw new ViperException(ErrorCodes.InvalidRequest, "ConstructOperationQueue has been called without a region enabled.");
				}
			}

			// Enqueue cleanup ops
			foreach (var run in PostRegionOperations)
			{
				driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, run));
			}

			return driverOperations;
		}

		/// <summary>
		/// The warning is added to errors but does not decide the result; the return value comes
		/// only from ValidateOperations.
		/// </summary>
		public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			CheckForOtpData4K(MemoryRanges);

			int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
			int jobProcessEnum = Convert.ToInt32(JobProcessEnum);
			// The warning covers only a Verify job with an erase choice; BlankCheck alone with
			// Verify adds nothing here.
			if (jobProcessEnum == (int)JobProcess.Verify)
			{
				if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase ||
					jobBceProcessEnum == (int)JobBceProcess.Erase ||
					jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck)
				{
					errors.Add(new DriverValidationError((int)JobStatus.WARNING_BLANK_CHECK_ERASE_SELECTED, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
				}
			}
			return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
		}
	}

	/// <summary>
	/// Post operation that reads the security register with command 0x2B. For Program it can first
	/// set the lock bit, then it compares bit 1 with the expected value. For Read it stores the
	/// value and does no check.
	/// </summary>
	[Serializable]
	public class AlgoMx77Xxx50FSecurityRegister : IRun, IOperation
	{
		/// <summary>
		/// Static, so one logger serves every instance of this class.
		/// </summary>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		private IAlgoApi _api;
		private AlgoMx25AlgorithmSettings _parms = null;
		private const byte _readSecurityRegCommand = 0x2B;

		/// <summary>
		/// Holds the expected bit 1 for Program and Verify, or the raw byte read for Read.
		/// </summary>
		private byte _securityReg = 0;

		public bool Optional { get { return true; } }
		public string Name { get { return "Security Settings"; } }
		public bool ModifiesDevice { get { return true; } }
		public bool RunSerial { get { return false; } }
		public bool Enabled { get; set; }

		/// <summary>
		/// Bit 1 of the security register, which the FootNotes mark as a one-time lock.
		/// </summary>
		[Configurable("Lock Down Secured Otp (0x02)", ConfigurationAccess.Hidable, "See Notes for more info... ", ConfigurationPresentation.Checkbox, SortOrder = 300)]
		public bool LockDownSecuredOtp { get; set; }

		public AlgoMx77Xxx50FSecurityRegister(IAlgoApi api, AlgoMx25AlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;

			// Enabled by default; LockDownSecuredOtp starts false, so the default expected value
			// is 0.
			Enabled = true;
		}

		public void Run()
		{
			// The expected value starts again from zero on every run.
			_securityReg = 0;
			switch (_parms.JobOperation)
			{
				case JobOperation.Program:
					if (LockDownSecuredOtp)
					{
						SQspiCommandParameters cmdParms = new SQspiCommandParameters(
							"Write Security Register",
							0x2F,
							1, 1, 1,
							0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
						// A failed write throws before the bit is added to the expected value, so
						// the verify is not reached.
						spiApiResponse response = _api.WriteRegister(cmdParms, 0, 0);
						if (response.Fail)
						{
							throw new ViperException(ErrorCodes.DeviceCommunication, String.Format(" Failed to write Security Register - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
						}
						// The expected bit is set only after a successful write.
						_securityReg |= 0x02;
					}
					VerifySecurityRegister();
					break;
				case JobOperation.Verify:
					// Verify writes nothing. The checkbox only sets what the device must already
					// hold.
					if (LockDownSecuredOtp)
					{
						_securityReg |= 0x02;
					}
					VerifySecurityRegister();
					break;
				case JobOperation.Read:
					apiResponseDetails responseDetails = _api.ReadSpecialData(_readSecurityRegCommand, 1, 10, 0);
					Logger.Info($"{_api.CreateStringFromBuffer("Read - Security Register: ", responseDetails.ResponseData)}");
					// Reads the device value without checking it and keeps it in _securityReg
					// until the next run.
					_securityReg = responseDetails.ResponseData[0];
					break;
			}
		}

		private void VerifySecurityRegister()
		{
			apiResponseDetails responseDetails = _api.ReadSpecialData(_readSecurityRegCommand, 1, 10, 0);
			Logger.Info($"{_api.CreateStringFromBuffer("Security Register value from device: ", responseDetails.ResponseData)}");
			byte maskedValue = (byte)(responseDetails.ResponseData[0] & _parms.SecurityRegisterMask);
			// Example: with the checkbox off the expected value is 0. A device that is already
			// locked reads 0x03, masks to 0x02 and throws with Expected:0x0 - Actual:0x2.
			if (_securityReg != maskedValue)
			{
				throw new ViperException(ErrorCodes.ValidationError, string.Format("Verify Security Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _securityReg, maskedValue));
			}
		}

		public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			return false;
		}

		public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			return false;
		}

		#region IDataExchange
		public byte[] GetData(byte[] dat)
		{
			return null;
		}

		public byte[] PutData(byte[] dat)
		{
			return null;
		}

		// Other get/put interface
		public string Get(string msg)
		{
			return null;
		}

		public string Put(string cmd)
		{
			return null;
		}
		#endregion
	}
}
