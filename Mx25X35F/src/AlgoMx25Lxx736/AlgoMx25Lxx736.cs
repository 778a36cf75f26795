/*
 * Describes one Macronix 128-Mbit SPI flash part and builds the operation plan for it. The
 * constructor fills in fixed device data and composes the register help text. Init then builds the
 * command sets and the shared algorithm settings, and creates the three memory regions and the
 * pre-, post- and erase operations, all sharing the same FPGA API and Parameters object.
 * ConstructOperationQueue turns the job and blank/erase choices into an ordered queue, picking
 * pre-region steps by list position. Validate first derives OTP flags from the selected ranges,
 * then runs the base validation over the operation lists.
 */
using AlgoApi;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;
using Newtonsoft.Json;
using AlbeRo.Viper.DriverInterface.Settings;

namespace Mx25X35F.AlgoMx25Lxx736
{
	public class AlgoMx25Lxx736 : AlgoMx25X35F
	{

        /// <summary>
        /// When true, the constructor adds the Lock Register section to the notes and Init adds the
        /// lock register step to the post-region operations. It must be set before both of those
        /// run, as it is in the constructor.
        /// </summary>
        public bool LockRegisterEnabled;
        /// <summary>
        /// Created in Init as the second region added after the main flash; CheckForOtpData treats
        /// region index 1 as the customer OTP when setting the LockDown flag.
        /// </summary>
        [MemoryRegion("Customer OTP")]
        public AlgoCaltatraMx25.AlgoMx25Otp Otp { get; set; }
        /// <summary>
        /// Created in Init as the third region added; CheckForOtpData treats region index 2 as the
        /// factory OTP when setting the Factory flag.
        /// </summary>
        [MemoryRegion("Factory OTP")]
        public AlgoCaltatraMx25.AlgoMx25Otp FactoryOtp { get; set; }


        /// <summary>
        /// Sets every device constant before DriverId is computed from DeviceId, Version,
        /// AlgoTypeVersion and AlgoFlavor, so those four must be assigned above that call. The help
        /// text built after it depends on SrwpBitEnabled, FactoryEnabledQeBit, LockRegisterEnabled
        /// and Wren2CommandEnabled, so those flags must also be set first.
        /// </summary>
        public AlgoMx25Lxx736()
        {
            Name = "Macronix Support";
            Keywords = "Serial Flash Memory";
            ReleaseStatus = DriverReleaseStatus.Released;
            Manufacturer = ManufacturerList.Macronix;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0x00;
            DeviceId = 0xC16F;
            MemorySize = "128-Mbit";
            DeviceMenuName = "MX25L128736ZNI42";
            PartNamesString = "MX25L128736ZNI42";
            DevicePackage = "WSON8";
            AdapterListString = "120117";
            ChipId = new byte[]{ 0xC2, 0x20, 0x18 };
            // A page is 0x100 = 256 bytes, and 0x10000 = 65,536 pages gives 16,777,216 bytes,
            // which is the 128-Mbit size stated above.
            PageSize = 0x100;
            NumUserPages = 0x10000;
            FactoryEnabledQeBit = true;
			LockRegisterEnabled = true;	
			SrwpBitEnabled = false;
            IoVoltage = VoltageLevel.HV33;
            Wren2CommandEnabled = true;
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };
            // Runs after the four inputs are set; moving it above them would hash default values
            // into the ID.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Timing and Power Parameters
            ClockSpeed = ClockFrequency.SpiClock9000K;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;


            FootNotes ="Register definition:\n";
            FootNotes +="Status Register 1: B7 - B0\n";
            FootNotes +="  Bit        Name                              Settings:\n";

            // With SrwpBitEnabled false, as set above, the notes leave out the bit 7 line. The
            // status mask in Init then also excludes bit 7.
            if (SrwpBitEnabled)
            {
                FootNotes +="   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled\n";
            }
            if (FactoryEnabledQeBit)
            {
				FootNotes +="   6         Quad Enable                       1: Enabled (default) (cannot be changed)\n";
			}
            else
            {
                FootNotes +="   6         Quad Enable                       0: Disabled, 1: Enabled\n";
            }

            FootNotes +="  5-2        Block Protection Bits[3:0]        See Protected Area table\n";
            FootNotes +="\n";
            FootNotes +="Configuration Register: B7 - B0\n";
            FootNotes +="  Bit        Name                              Settings:\n";
            FootNotes +="   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)\n";
            FootNotes +="\n";
            FootNotes +="Security Register: B7 - B0\n";
            FootNotes +="  Bit        Name                              Settings:\n";
            FootNotes +="   7         Write Protection Select           0: Block(Default) 1: Sector (OTP) \n";
            FootNotes +="   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)\n";

            if (LockRegisterEnabled)
            {
                FootNotes +="\n";
                FootNotes +="Lock Register: B15 - B0\n";
                FootNotes +="  Bit        Name                              Settings:\n";
                FootNotes +="   6         Solid Protection Bit Lock Down    1: SPB unlocked (Default) 0: SPB Locked (OTP)\n";
            }
            
            // The same flag also goes into Parameters in Init, so the feature label shown here and
            // the command behaviour stay in step.
            if (Wren2CommandEnabled)
            {
                DriverFeature = "Factory Mode Support";
                FootNotes += "\n";
                FootNotes += "This Version does support Factory Mode - Enhanced performance on programming and erase.\n";
            }
            else
            {
                DriverFeature = "Standard Support";
            }

            // Called with the total byte count, 256 × 65,536 = 16,777,216. The count it returns is
            // printed with its top index, count minus one, in the SPB notes.
            var spbRegisters = AlgoMx25X35FSecuritySettings.SpbRegistersCount(PageSize * NumUserPages);            
            FootNotes +="\n";
            FootNotes +="WPSEL:\n";
            FootNotes +="    When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.\n";
            FootNotes +="    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1.\n";
            FootNotes +="    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value.\n";
            FootNotes +="\n";
            FootNotes +="Sector Protection Mode:\n";
            FootNotes +="    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.\n";
            FootNotes +="    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.\n";
            FootNotes +="    This device has "+ spbRegisters + " SPB registers, indexed 0 - " + (spbRegisters-1) + "\n";
            FootNotes +="\n";
            FootNotes +="    To set a single SPB register, enter its index\n";
            FootNotes +="    Example: To set SPB at index 13, enter 13\n";
            FootNotes +="\n";
            FootNotes +="    To set a range of SPB registers, separate the low and high register indexes with a hyphen\n";
            FootNotes +="    Example: To set SPBs at indexes 3 - 17, enter 3-17\n";
            FootNotes +="\n";
            FootNotes +="    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\n";
            FootNotes +="    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47\n";            

            FootNotes +="\n";
            FootNotes +="Additional Notes: \n";
            FootNotes +="    4k Customer OTP Area:\n";
            FootNotes +="        - May be locked by the customer (Lock-Down secured OTP bit in the security register)\n";
            FootNotes +="    4k Factory OTP Area:\n";
            FootNotes +="        - May only be locked by the factory\n";
            FootNotes +="        - May contain unique identifiers placed by the factory";
            

            AlgoVersioning = new AlgoVersioning("spi_V04");

		}

        /// <summary>
        /// Must run after the constructor because it reads PageSize, NumUserPages and the feature
        /// flags. It fills MemoryRegions, PreRegionOperations and PostRegionOperations by Add, so
        /// calling it twice would add every entry again.
        /// </summary>
        public override void Init()
		{
			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
			// The "as" cast leaves FpgaApiV04 null if FpgaApi is of another type. Every operation
			// below receives this same reference.
			FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            SQspiCommandParameters fastReadDual = new SQspiCommandParameters(
                "Fast Read Dual",    //name                
                0x3b,               //command                
                1,                  //commandWidth                
                1,                  //addressWidth                
                2,                  //dataWidth                
                3,                  //numAddressBytes                
                0,                  //numExtraBytes                
                8                   //numDummyBytes
            );
            SQspiCommandParameters fastReadQuad = new SQspiCommandParameters(
                "Fast Read Quad",   //name            
                0x6b,               //command            
                1,                  //commandWidth            
                1,                  //addressWidth            
                4,                  //dataWidth            
                3,                  //numAddressBytes            
                0,                  //numExtraBytes            
                8                   //numDummyBytes
            );
            // for full-width 128Mb
            SQspiCommandParameters quadPageProgram = new SQspiCommandParameters(
                "Page Programming Quad",    //name                
                0x38,                       //command                
                1,                          //commandWidth                
                4,                          //addressWidth                
                4,                          //dataWidth                
                3,                          //numAddressBytes                
                0,                          //numExtraBytes                
                0,                          //numDummyBytes                
                5,                          //statusRegisterBitPosition                
                6,                          //statusRegisterMask                
                0xFC,                       //statusRegisterCompareVal                
                0x00,                       //processPatternBitMask                
                0xFF                        //processPatternCompareVal
            );

            // overriding command with correct for double-width
            if (NumUserPages > 65536)
            {
                // Only for parts above 65,536 pages. Here NumUserPages is exactly 65,536, so the
                // 3-byte address commands above are kept. 65,536 × 256 bytes = 2^24 bytes, the
                // most a 3-byte address can reach.
                fastReadDual = new SQspiCommandParameters(
                    "Read Dual",     //name                    
                    0x3c,            //command                    
                    1,               //commandWidth                    
                    1,               //addressWidth                    
                    2,               //dataWidth                    
                    4,               //numAddressBytes                    
                    0,               //numExtraBytes                   
                    8                //numDummyBytes
                );
                fastReadQuad = new SQspiCommandParameters(
                    "Read Quad",     //name                    
                    0x6c,            //command                    
                    1,               //commandWidth                    
                    1,               //addressWidth                    
                    4,               //dataWidth                    
                    4,               //numAddressBytes                    
                    0,               //numExtraBytes                    
                    8                //numDummyBytes
                );
                quadPageProgram = new SQspiCommandParameters(
                    "Page Programming Quad",    //name                    
                    0x3E,                       //command                    
                    1,                          //commandWidth                    
                    4,                          //addressWidth                    
                    4,                          //dataWidth                    
                    4,                          //numAddressBytes                   
                    0,                          //numExtraBytes                    
                    0,                          //numDummyBytes                    
                    5,                          //statusRegisterBitPosition                    
                    6,                          //statusRegisterMask                    
                    0xFC,                       //statusRegisterCompareVal                    
                    0x00,                       //processPatternBitMask                    
                    0xFF                        //processPatternCompareVal
                );
            }


            /**************************/
            /* Algorithm parameters */
            /**************************/
            
            var parameters = new AlgoCaltatraMx25.AlgoMx25AlgorithmSettings(this);
            // Every region and operation created below gets this one settings object, so a value
            // set here is seen by all of them.
            parameters.DutId = DutId;
            parameters.PageSize = PageSize;
            parameters.OtpPageSize = 0x100;
            parameters.NumUserPages = NumUserPages;
            parameters.ClockSpeed = ClockSpeed;
            parameters.DataWidth = DataWidth;
            parameters.DataMode = DataMode;
            parameters.IoVoltage = IoVoltage;
            parameters.InitTimeoutMs = InitTimeoutMs;
            parameters.BusyTimeoutMs = BusyTimeoutMs;
            parameters.EraseTimeoutMs = EraseTimeoutMs;
            parameters.ChipId = ChipId;
            parameters.BlankState = BlankState;
            // 0xFC covers bits 7–2 and 0x7C covers bits 6–2, so with SrwpBitEnabled false the
            // status register write-protect bit listed in the notes is left out of the mask.
            parameters.StatusRegisterMask = (byte)(SrwpBitEnabled ? 0xFC : 0x7C);
            // 0x08 selects bit 3, the TB bit described in the notes. 0x82 below selects bits 7 and
            // 1 of the security register, the two bits listed there.
            parameters.ConfigurationRegisterMask = 0x08;
            parameters.SecurityRegisterMask = 0x82;
            parameters.Wren2CommandEnabled = Wren2CommandEnabled;
            // Parameters must be assigned before the regions and operations below are built, since
            // each one takes it in its constructor.
            Parameters = parameters;


            var customData = new Dictionary<string, string>();
            // The flash region is added first. The customer OTP region follows as the second entry
            // and the factory OTP as the third, the positions CheckForOtpData relies on.
            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, customData, FpgaApiV04, Parameters,
			fastReadDual, fastReadQuad, quadPageProgram);
			MemoryRegions.Add(FlashCrc32);

            var regionData = new Dictionary<string, string>();
            // The customer and factory OTP regions share the same regionData dictionary instance.
            Otp = new AlgoCaltatraMx25.AlgoMx25Otp("4k Customer OTP Area", 2, regionData, FpgaApiV04, Parameters, fastReadDual, quadPageProgram, 0);
            MemoryRegions.Add(Otp);
            
			FactoryOtp = new AlgoCaltatraMx25.AlgoMx25Otp("4k Factory OTP Area", 2, regionData, FpgaApiV04, Parameters, fastReadDual, quadPageProgram, 2);
			MemoryRegions.Add(FactoryOtp);

			PowerUp = new AlgoDioBase.StdOperations.PowerUpOperation(FpgaApiV04, Parameters);
			PowerDown = new AlgoDioBase.StdOperations.PowerDownOperation(FpgaApiV04, Parameters);
			// ConstructOperationQueue picks these by position: 0 is the ID check, 1 the OTP check,
			// 2 the SPB clear and 3 the status/config clear. Reordering these four Adds changes
			// which step runs where.
			PreRegionOperations.Add(new AlgoDioBase.StdOperations.IdCheckOperation(FpgaApiV04, Parameters));
			PreRegionOperations.Add(new AlgoCaltatraMx25.AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25X35FClearSpb(FpgaApiV04, Parameters, false, false, false));
            // Clears the status and configuration registers with 0x40, the Quad Enable bit
            // position in the notes. After the region work, the post step writes 0x40 again only
            // when FactoryEnabledQeBit is set and writes 0x00 otherwise.
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0));
            PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, (byte)(FactoryEnabledQeBit ? 0x40 : 0x00), 0));
			PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(FpgaApiV04, Parameters));
			
			// ConstructOperationQueue appends every PostRegionOperations entry, so a lock register
			// step added here always runs at the end of the queue.
			if (LockRegisterEnabled)
			{
				PostRegionOperations.Add(new AlgoMx25X35FLockRegister(FpgaApiV04, Parameters));
			}
			
			EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);
		}
		
		/// <summary>
		/// Both IDs are empty anonymous objects, so the result is always
		/// {"Version":1,"UniqueId":{},"SfdpId":{}} and nothing is read from the device.
		/// </summary>
		public override string CollectDeviceInfo()
		{
			var uniqueId = new { };
			var sfdpId = new { };
			
            var deviceInfo = new { Version = 1, UniqueId = uniqueId, SfdpId = sfdpId };

			return JsonConvert.SerializeObject(deviceInfo);
		}

        /// <summary>
        /// Builds a fresh queue on each call. Besides the queue, the only state it changes is
        /// Parameters.JobOperation, which the shared operations read. For example, a Unit flow with
        /// BlankCheck only queues the ID check, then EraseVerify with no erase, then the region
        /// steps and the post-region steps.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, Int32[] enabledRegions)
		{
			Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();

			// The job process arrives as an enum and is compared as an integer against the
			// JobProcess values below.
			Int32 jobProcessEnum = Convert.ToInt32(JobProcessEnum);

			if (type == ExecutionFlowType.Unit)
			{
                // Any job process other than Program, Verify included, is treated as Verify. Such a
                // job then skips the OTP check and the register clears below.
                Parameters.JobOperation = jobProcessEnum == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;
				// The ID check always runs first in the first flow, so nothing touches a part that
				// does not match the expected chip ID.
				operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));   // Id Check

				// Only Program jobs clear SPB, status and configuration, so a Verify job never
				// changes protection state before reading.
				if (Parameters.JobOperation == JobOperation.Program)
				{
						operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1])); // Otp check
						operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2]));  // SPB clear
						operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[3]));  // SRP and config clear
                }
				
				// Blank/erase mode is compared as an integer. A value matching none of the four
				// choices below queues no blank check and no erase.
				Int32 bce = Convert.ToInt32(JobBceProcessEnum);

				if (bce == (Int32)JobBceProcess.BlankCheckEraseBlankCheck)
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                    
                // Erase is queued after the optional blank check and before the region check, so a
                // BCE 4 job checks the part both before and after the erase.
                if (bce == (Int32)JobBceProcess.BlankCheckEraseBlankCheck || bce == (Int32)JobBceProcess.BlankCheckErase || bce == (Int32)JobBceProcess.Erase)
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));

                if (bce == (Int32)JobBceProcess.BlankCheckEraseBlankCheck || bce == (Int32)JobBceProcess.BlankCheckErase || bce == (Int32)JobBceProcess.BlankCheck)
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));

                // With null or empty regions the first flow still runs the checks, the erase and
                // the post-region register steps. It just does no program or verify.
                if (enabledRegions != null && enabledRegions.Length > 0)
				{
					// Checks the raw job value rather than Parameters.JobOperation, so a job that
					// is neither Program nor Verify queues no region work, even though it was
					// mapped to Verify above.
					if (jobProcessEnum == (Int32)JobProcess.Program)
					{
						// Verify is queued straight after Program on the same regions, so each
						// programmed region is read back in the same run.
						operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
						operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
					}
					else if (jobProcessEnum == (Int32)JobProcess.Verify)
					{
						operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
					}
				}

			}
			else if (type == ExecutionFlowType.Software)
			{
                // Marks the job as a read, yet the queued region step is of type Verify, so the
                // region code must tell the two apart through JobOperation.
                Parameters.JobOperation = JobOperation.Read;
                if (enabledRegions != null && enabledRegions.Length > 0)
				{
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
				}
				else
				{
					// The second flow has nothing to do without a region, so this is treated as an
					// init error rather than returning a queue of register steps only.
					throw new ViperException(ErrorCodes.StandardInitError, "ConstructOperationQueue has been called without a region enabled.");
				}
			}
			// Post-region register writes are appended for every flow type, the second flow included.
			// A flow type matching neither branch above gets only these.
			foreach (var op in PostRegionOperations)
			{
				// Post-region steps are queued with the Pre type. Their order follows the Add
				// order in Init: status/config, then security, then lock register.
				operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, op));
			}

			return operationQueue;
		}

		
		/// <summary>
		/// CheckForOtpData runs first so OtpDataFlags matches the current MemoryRanges before the
		/// base validation starts. Both sets of pre- and post-region lists are passed, including
		/// the Set2 lists, which Init does not fill.
		/// </summary>
		public override Boolean Validate(ref Collection<DriverValidationError> errors)
		{
			CheckForOtpData(MemoryRanges);

            return base.ValidateOperations(ref errors,
                PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2
            );
		}

		/// <summary>
		/// Resets the flags and then ORs in one bit per matching range, so repeated ranges in the
		/// same region do not change the result. For example, ranges in regions 0 and 2 give the
		/// Factory flag only, and ranges in regions 1 and 2 give both. A null list throws in the
		/// foreach.
		/// </summary>
		public void CheckForOtpData(IList<MemoryRange> currentRange)
        {
           // Without this reset, flags from an earlier validation would stay set after an OTP
           // range was removed.
           OtpDataFlags = 0x00;
            foreach (var mr in currentRange)
            {
                if (mr.MemoryRegionIndex == 1)
                {
                    OtpDataFlags |=  (byte) DataPortion.LockDown;
                }

                if (mr.MemoryRegionIndex == 2)
                {
                    OtpDataFlags |=  (byte) DataPortion.Factory;
                }

            }
            // Logged as two hex digits, so a selection with no OTP ranges shows 0x00.
            AlgoDioBase.BaseAlgo.Logger.Info($" OTP Flag = 0x{OtpDataFlags:X2} ");
        }
		
	}
}
