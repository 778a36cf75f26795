using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using ViperExceptions;
using AlgoApi;
using AlgoCaltatraMx25;
using AlgoDioBase.StdOperations;
using AlbeRo.Viper.DriverInterface.Driver;
using Mx25X35F.AlgoMx25X72F;
using AlgoFoundation;

namespace Mx25X35F.AlgoMx25U79G
{
	/// <summary>
	/// AlgoMx25U79G driver class, derived from AlgoMx25X72F base class
	/// </summary>
	public class AlgoMx25U79G : AlgoMx25X72F.AlgoMx25X72F
	{
		

		// driver class constructor plus functions
		/// <summary>
		/// Flash driver for 512-Mbit serial flash device.
		/// </summary>
		public AlgoMx25U79G() : base() {
			// These flags must be set before FootNotes is built below, because the register text
			// branches on them. Init also reads them when it picks masks and post-region
			// operations.
			PasswordProtectionModeEnabled = true;
			FactoryEnabledQeBit = true;
			SrwpBitEnabled = true;
			PinResourceFilter = ["EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP"];
			
			// identification info
			Name = "Macronix Support";
			DriverFeature = "Standard Support";
			ReleaseStatus = DriverReleaseStatus.Production;
			AlgoTypeVersion = 1;
			Version = 1;
			AlgoFlavor = 0;
			Keywords = "Serial Flash Memory";

			DeviceId = 32118;
			MemorySize = "512-Mbit";
			Manufacturer = ManufacturerList.Macronix;
			DeviceMenuName = "MX25U51279GXDJ00";
			PartNamesString = "MX25U51279GXDJ00";
			DevicePackage = "BGA24";

			AdapterListString = "110119";

			// Must run after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned, since
			// the ID is derived from them.
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
			
			// general device properties
			ClockSpeed = ClockFrequency.FourtyFiveMHz;
			InitTimeoutMs = 3000;

			ChipId = [0xC2, 0x95, 0x3A];

			PageSize = 256;
			// 256-byte pages × 262144 pages = 67,108,864 bytes, which is 512 Mbit.
			NumUserPages = 262144;
			IoVoltage = VoltageLevel.OneEightZero;

			BusyTimeoutMs = 500;

			// Register bits are listed from high to low. Optional bits are added only when their
			// feature flag is on.
			FootNotes = "Register definition:\n" +
				"Status Register : B7 - B0\n  Bit        Name                              Settings:";
			if (SrwpBitEnabled == true)
				FootNotes += "\n" +
					"   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled";
			if (FactoryEnabledQeBit == true)
				FootNotes += "\n" +
					"   6         Quad Enable                       1: Enabled (default) (cannot be changed)";
			else
				FootNotes += "\n" +
					"   6         Quad Enable                       0: Disabled, 1: Enabled";
			FootNotes += "\n" +
				"  5-2        Block Protection Bits[3:0]        See Protected Area table";
			FootNotes += "\n" +
				"\n" +
				"Configuration Register : B7 - B0\n  Bit        Name                              Settings:\n" +
				"   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)\n" +
				"\n" +
				"Fast Boot Register : B31 - B0\n  Bit        Name                              Settings:\n" +
				" 31-4        FastBoot Start Address            Boundary address for start of boot code access\n" +
				"  2-1        FastBoot Start Delay              See FastBoot Delay table\n" +
				"   0         FastBoot Enable                   0: FastBoot Enable 1: FastBoot Not Enable(Default)\n" +
				"\n" +
				"Security Register : B7 - B0\n  Bit        Name                              Settings:\n" +
				"   7         Write Protection Select           0: Block(Default) 1: Sector (OTP) \n" +
				"   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)";
			// The lock-register text depends on PPM. The PPM form adds the PPM lock bit and the
			// password register.
			if (PasswordProtectionModeEnabled == true)
				FootNotes += "\n" +
					"\n" +
					"Lock Register : B15 - B0\n  Bit        Name                              Settings:\n" +
					"   6         Solid Protection Bits Lock Down   1: SPBLKDN Not Enable(Default) 0: SPBLKDN Enable (OTP) (Becomes volatile if PPM is Enabled)\n" +
					"   2         Password Protection Mode Lock     1: PPM Not Enable(Default) 0: PPM Enable (OTP)\n" +
					"\n" +
					"Password Register : B63 - B0\n  Bit        Name                              Settings:\n" +
					" 63-0        Hidden Password                   64 bit Password (OTP)";
			else
				FootNotes += "\n" +
					"\n" +
					"Lock Register : B15 - B0\n  Bit        Name                              Settings:\n" +
					"   6         Solid Protection Bits Lock Down   1: SPBLKDN Not Enable(Default) 0: SPBLKDN Enable (OTP)";

			// Takes the total byte count (67,108,864), so the SPB count shown in the notes always
			// follows PageSize and NumUserPages.
			long totalNumSpbRegisters = AlgoMx25X35FSecuritySettings.SpbRegistersCount(PageSize * NumUserPages);
			FootNotes +=
				"\n" +
				"\n" +
				"WPSEL:\n" +
				"    When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.\n" +
				"    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1.\n" +
				"    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value.\n" +
				"\n" +
				"Sector Protection Mode:\n" +
				"    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.\n" +
				"    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.";
				

			// With N registers the valid indexes run from 0 to N-1, matching the range syntax
			// described next.
			FootNotes += "\n" +
				"    This device has " + totalNumSpbRegisters + " SPB registers, indexed 0 - " + (totalNumSpbRegisters - 1);

			FootNotes +=
				"\n" +
				"\n" +
			 	"    To set a single SPB register, enter its index\n" +
			 	"    Example: To set SPB at index 13, enter 13\n" +
			 	"\n" +
			 	"    To set a range of SPB registers, separate the low and high register indexes with a hyphen\n" +
			 	"    Example: To set SPBs at indexes 3 - 17, enter 3-17\n" +
			 	"\n" +
			 	"    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\n" +
			 	"    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

			FootNotes +=
				"\n" +
				"\n" +
				"Additional Notes: \n" +
				"    4k Customer OTP Area:\n" +
				"        - May be locked by the customer (Lock-Down secured OTP bit in the security register)\n" +
				"    4k Factory OTP Area:\n" +
				"        - May only be locked by the factory\n" +
				"        - May contain unique identifiers placed by the factory";

			AlgoVersioning = new AlgoVersioning("spi_V04");
		}

		/// <summary>
		/// Algorithm initialization
		/// </summary>
		public override void Init() {
			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

			// Every region and operation below receives this value. The 'as' cast gives null
			// instead of throwing when FpgaApi is another type.
			FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

			SQspiCommandParameters dualReadSQspiCommand = new SQspiCommandParameters("Read Dual", 0x3C, 1, 1, 2, 4, 0, 10);
			SQspiCommandParameters quadReadSQspiCommand = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 4, 0, 10);
			SQspiCommandParameters quadProgrammingSQspiCommand = new SQspiCommandParameters("Page Programming Quad", 0x3E, 1, 4, 4, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

			// The masks pick the register bits that are kept. 0xfc covers status bits 7-2 (SRWP,
			// QE and BP3-0), and 0x7c drops bit 7 when SRWP is off. 0x08 is the configuration TB
			// bit. 0x83 covers security bits 7, 1 and 0.
			AlgoMx25AlgorithmSettings myAlgorithmSettings = new AlgoMx25AlgorithmSettings(this) {
				DutId = DutId,
				PageSize = PageSize,
				OtpPageSize = 0x100,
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
				StatusRegisterMask = (byte)(SrwpBitEnabled ? 0xfc : 0x7c),
				ConfigurationRegisterMask = 0x08,
				SecurityRegisterMask = 0x83,
			};
			Parameters = myAlgorithmSettings;

			//create a memory region for the flash
			IDictionary<string, string> flashArguments = new Dictionary<string, string> {
			};
			FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashArguments, FpgaApiV04,
				Parameters, dualReadSQspiCommand, quadReadSQspiCommand, quadProgrammingSQspiCommand);
			MemoryRegions.Add(FlashCrc32);

			//create first OTP memory region
			IDictionary<string, string> otpArguments = new Dictionary<string, string> {
			};
			// Both OTP regions share the same argument dictionary instance.
			Otp = new AlgoMx25Otp("4k Customer OTP Area", 2, otpArguments, FpgaApiV04,
				Parameters, dualReadSQspiCommand, quadProgrammingSQspiCommand, 0);
			MemoryRegions.Add(Otp);

			//create second OTP memory region
			FactoryOtp = new AlgoMx25Otp("4k Factory OTP Area", 2, otpArguments, FpgaApiV04,
				Parameters, dualReadSQspiCommand, quadProgrammingSQspiCommand, 2);
			MemoryRegions.Add(FactoryOtp);

			PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
			PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

			// The order of these Adds must match PreRegionOperationIndex, because
			// ConstructOperationQueue fetches them by that index. Inserting or reordering an entry
			// sends the queue to the wrong operation.
			PreRegionOperations.Add(new AlgoMx25X35FDummyRead(FpgaApiV04));
			PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoMx66Xxx59G.AlgoMx66Xxx59G4ByteAddress(FpgaApiV04, Parameters, true));
			PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoMx25X35FClearSpb(FpgaApiV04, Parameters, PasswordProtectionModeEnabled, PasswordProtectionModeEnabled, PasswordProtectionModeEnabled));
			// Writes status 0x40, which keeps QE (bit 6) set while the other status bits and the
			// configuration register are cleared before the regions run.
			PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0x00));

			// QE stays at 0x40 only when it is factory-enabled; otherwise the status register is
			// written as 0x00.
			PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, (byte)(FactoryEnabledQeBit ? 0x40 : 0x00), 0x00));
			PostRegionOperations.Add(new AlgoMx25X35FFastBootRegister(FpgaApiV04, Parameters));
			PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(FpgaApiV04, Parameters));
			// With PPM on, the password register is written and the PPM variant of the
			// lock-register step is used. Without PPM, only the plain lock register is written.
			if (PasswordProtectionModeEnabled) {
				PostRegionOperations.Add(new AlgoMx25X35FPasswordRegister(FpgaApiV04, Parameters, true));
				PostRegionOperations.Add(new AlgoMx25X35FPpmLockRegisterSpblkdn(FpgaApiV04, Parameters));
			} else {
				PostRegionOperations.Add(new AlgoMx25X35FLockRegister(FpgaApiV04, Parameters));
			}

			EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);
		}

		/// <summary>
		/// Collect information related to the device for CoBS
		/// </summary>
		/// <returns></returns>
		public override string CollectDeviceInfo() {
			var options = new
			{
				Warning = 1,
				ReadRegister = new {},
				ExecuteCommand = new {}
			};
			return Newtonsoft.Json.JsonConvert.SerializeObject(options);
		}

		/// <summary>
		/// Construct the operation queue.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="enabledRegions"></param>
		/// <returns></returns>
		public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions) {
			Queue<DriverOperation> opQueue = new Queue<DriverOperation>();

			// JobProcessEnum 0 means a program job and any other value means a verify job. Only 0
			// and 1 get the program or verify steps further down.
			int jobProcess = Convert.ToInt32(JobProcessEnum);

			//Always need the following pre-Region Operations
			opQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[(int)PreRegionOperationIndex.DummyRead]));
			// The ID check comes after the dummy read and before 4-byte addressing is switched on.
			// Every later operation relies on that addressing mode.
			opQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[(int)PreRegionOperationIndex.DeviceIdCheck]));
			opQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[(int)PreRegionOperationIndex.FourByteAddress]));

			if (type == ExecutionFlowType.Unit) {
				Parameters.JobOperation = jobProcess == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;

				// On a program job these steps clear SPB, status and configuration state before the
				// array is touched. Verify jobs skip them.
				if (Parameters.JobOperation == JobOperation.Program) {
					opQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[(int)PreRegionOperationIndex.CheckOtpProtection]));
					opQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[(int)PreRegionOperationIndex.ClearSpb]));
					opQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[(int)PreRegionOperationIndex.ClearStatusConfig]));
				}

				int jobBceProcessType = Convert.ToInt32(JobBceProcessEnum);

				// Only BCE 4 queues a blank check ahead of any erase.
				if (jobBceProcessType == (int)JobBceProcess.BlankCheckEraseBlankCheck) {
					opQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
				}
				if (jobBceProcessType == (int)JobBceProcess.BlankCheckEraseBlankCheck ||
					jobBceProcessType == (int)JobBceProcess.BlankCheckErase ||
					jobBceProcessType == (int)JobBceProcess.Erase) {
					opQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
				}

				// BlankCheck gets an erase verify here even though it was not in the
				// erase list above.
				if (jobBceProcessType == (int)JobBceProcess.BlankCheckEraseBlankCheck ||
					jobBceProcessType == (int)JobBceProcess.BlankCheckErase ||
					jobBceProcessType == (int)JobBceProcess.BlankCheck) {
					//Only need Erase Verify for blank check
					opQueue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));
				}

				// A null or empty region list silently skips program and verify here. The Software
				// flow throws in the same case.
				if (enabledRegions != null && enabledRegions.Length > 0) {
					if (jobProcess == (int)JobProcess.Program) {
						// A program job programs the array and then verifies it, while a verify job
						// (type 1) only verifies.
						opQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
						opQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
					} else if (jobProcess == (int)JobProcess.Verify) {
						opQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
					}
				}
			} else if (type == ExecutionFlowType.Software) {
				Parameters.JobOperation = JobOperation.Read;

				if (enabledRegions != null && enabledRegions.Length > 0) {
					opQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
				} else {
					// A Software job with no region is treated as fatal rather than producing
					// an empty queue.
					throw new ViperException(ErrorCodes.FatalAlgoError, "ConstructOperationQueue has been called without a region enabled.");
				}
			}

			//Always need the following post-Region Operations
			foreach (var item in PostRegionOperations) {
				opQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, item));
			}

			return opQueue;
		}

		/// <summary>
		/// Perform any pre/post validity check if needed
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
		public override bool Validate(ref Collection<DriverValidationError> errors) {
			// OTP data in the loaded ranges is checked before the operation sets are validated.
			CheckForOtpData(MemoryRanges);
			return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
		}

		/// <summary>
		/// This boolean turns on or off the PPM Protection Mode functionality.
		/// The PPM Protection mode consists the following:
		/// - Disables the ability to lock the password (PWLCKPERM)
		/// - Does not perform the function to clear the password at the beginning of each run
		/// - Makes the SPB registers become volatile
		/// </summary>
		public bool PasswordProtectionModeEnabled;
	}
}
