using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Viper.DriverInterface.Algo;
using AlbeRo.Viper.DriverInterface.Driver;
using IAlgoApi = AlgoApi.IAlgoApi;
using Mx25X35F.AlgoMx77Xxx50F;
using Newtonsoft.Json;
using ViperExceptions;

namespace Mx25X35F.AlgoMx77X25650F
{
    public class AlgoMx77X25650F : AlgoMx77Xxx50F.AlgoMx77Xxx50F
    {
        [MemoryRegion("Customer OTP")]
        public AlgoMx25Otp Otp { get; set; }

        [MemoryRegion("Factory OTP")]
        public AlgoMx25Otp FactoryOtp { get; set; }

        public AlgoMx77X25650F()
        {
            Name = "Macronix Support";
            DriverFeature = "Factory Mode Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.Macronix; // Algorithm manufacturer
            AlgoTypeVersion = 1; // NOTE: Change if algorithm is updated.
            Version = 1; // NOTE: Change if algorithm is updated.
            AlgoFlavor = 0; // NOTE: This tag should be updated for each unique algorithm integrated, it does not factor into compatibility.
            DeviceId = 24038; // Device Id defines previously assigned Macronix Device IDs for driver package management
            MemorySize = "256-Mbit";
            DeviceMenuName = "MX77L25650FZ4I42";
            PartNamesString = "MX77L25650FZ4I42";
            DevicePackage = "WSON8";
            AdapterListString = "120104";

            // Three ID bytes compared by the ID check; a mismatch fails the job before any region
            // is touched.
            ChipId = new byte[] { 0xc2, 0x75, 0x19 };
            // 131072 pages of 256 bytes gives 33,554,432 bytes, the 256-Mbit size stated above.
            NumUserPages = 131072;
            IoVoltage = VoltageLevel.VOLTAGE_3_3_V;
            // Derived from the IDs and versions above, so it must be computed after they are set.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            PageSize = 256;
            ClockSpeed = ClockFrequency.FREQUENCY_8_MHZ;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            FootNotes = "Register definition:\nStatus Register 1: B7 - B0\n  Bit        Name                              Settings:\n   6         Quad Enable                       1: Enabled (default) (cannot be changed)\n  5-2        Block Protection Bits[3:0]        See Protected Area table\n\nConfiguration Register: B7 - B0\n  Bit        Name                              Settings:\n   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)\n\nSecurity Register: B7 - B0\n  Bit        Name                              Settings:\n   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)\n\nOTP Lock Bit:\n    The Lock-down Secured OTP bit in the security register (SR[1]) locks the 4Kb Customer OTP area. \n    The 4Kb Factory OTP area can only be locked by the factory.\n\nFactory Mode:\nThis version supports Factory Mode - Enhanced performance on programming and erase.";
            // Entries marked SKIP are filtered out of pin resource assignment.
            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        public override void Init()
        {
            // The adapter and part name lists are parsed from the constructor strings, so those
            // strings must be set before Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // All operations below receive this cast value; it is null if FpgaApi is not the v04
            // type.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            SQspiCommandParameters algoFastReadDual = new SQspiCommandParameters
            (
                "Fast Read Dual",       // Name
                0x3C,                   // Opcode
                1,                      // OpcodeLength
                1,                      // AddressLength
                2,                      // DataWidth
                4,                      // ChunkSize
                0,                      // DataHasModeStage
                8                       // ModeValue
            );
            SQspiCommandParameters algoFastReadQuad = new SQspiCommandParameters
            (
                "Fast Read Quad",       // Name
                0x6C,                   // Opcode
                1,                      // OpcodeLength
                1,                      // AddressLength
                4,                      // DataWidth
                4,                      // ChunkSize
                0,                      // DataHasModeStage
                8                      // ModeValue
            );

            // The protection mask 0b11111100 together with pattern 0 gives the bits checked before
            // quad programming.
            SQspiCommandParameters algoPageProgramQuad = new SQspiCommandParameters
            (
                "Page Programming Quad",    // Name
                0x3E,                       // Opcode
                1,                          // OpcodeLength
                4,                          // AddressLength
                4,                          // DataWidth
                4,                          // ChunkSize
                0,                          // DataHasModeStage
                0,                          // ModeValue
                5,                          // ExtraWaitStates
                6,                          // MinimumDataLength
                0b11111100,                 // ProtectionMask
                0,                          // ProtectionPattern
                0xff                        // StatusBusyMask
            );
          
            // Parameters
            // Parameters is assigned before the regions and operations are built, because each of
            // them receives it.
            Parameters = new AlgoMx25AlgorithmSettings(this)
            {
                DutId = DutId,

                PageSize = PageSize,
                OtpPageSize = 256,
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

                StatusRegisterMask = 0x7c,
                SecurityRegisterMask = 0x02,
                ConfigurationRegisterMask = 0x08,
                Wren2CommandEnabled = true
            };

            // DeviceSpecificOperations
            IDictionary<string, string> crc32FuncParams = new Dictionary<string, string>();
            // Main flash is added first so that it takes region index 0, which the operation queue
            // and the OTP flag checks rely on.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, crc32FuncParams, FpgaApiV04, Parameters, algoFastReadDual, algoFastReadQuad, algoPageProgramQuad);
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> otpFuncParams = new Dictionary<string, string>();
            // The customer OTP becomes region 1 and the factory OTP region 2; they share the same
            // parameter dictionary.
            Otp = new AlgoMx25Otp("4k Customer OTP Area", 2, otpFuncParams, FpgaApiV04,
                Parameters, algoFastReadDual, algoPageProgramQuad, 0);
            MemoryRegions.Add(Otp);

            FactoryOtp = new AlgoMx25Otp("4k Factory OTP Area", 2, otpFuncParams, FpgaApiV04,
                                         Parameters, algoFastReadDual, algoPageProgramQuad, otpBase: 0x02);
            MemoryRegions.Add(FactoryOtp);

            // PowerUp
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);

            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The first flow picks these by position: index 0 is the ID check, 1 is the OTP
            // protection check and 2 is the clear. Adding or reordering entries changes which
            // operations run.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
            // The arguments 0x40 and 0x00 are the same values written back after the regions.
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0x00));
            PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0x00));
            PostRegionOperations.Add(new AlgoMx77Xxx50FSecurityRegister(FpgaApiV04, Parameters));

            // Erase
            EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);
        }

        public override string CollectDeviceInfo()
        {
            var info = new { };
            var globalInfo = new { };
            var cumFlashInfo = new { Version = 1, Info = info, GlobalInfo = globalInfo };
            return JsonConvert.SerializeObject(cumFlashInfo);
        }

        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            int jobProcessEnum = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Unit)
            {
                Parameters.JobOperation = jobProcessEnum == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;

                // The ID check always runs first, so every later step acts on a chip whose
                // identity has been confirmed.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));

                // Customer OTP 
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2]));
                }

                var jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
                // An OTP blank check is queued for BCE 4 only when region 1 or 2 is enabled; for
                // BCE 3 and 2 the branch is entered whatever regions are enabled.
                if ((jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck && (enabledRegions.Contains(1) || enabledRegions.Contains(2))) || jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.BlankCheck)
                {
                    // When both OTP regions are enabled they are blank-checked in one operation;
                    // an OTP region that is not enabled is not checked.
                    if (enabledRegions.Contains(1) && enabledRegions.Contains(2))
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, new[] { 1, 2 }));
                    }
                    else
                    {
                        if (enabledRegions.Contains(1))
                        {
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, new[] { 1 }));
                        }
                        else if (enabledRegions.Contains(2))
                        {
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, new[] { 2 }));
                        }
                    }
                }

                // The blank check of region 0 before the erase is queued only when main flash is
                // enabled.
                if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck && enabledRegions.Contains(0))

                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 0 }));
                }

                // The device erase operation is queued for BCE 4, 3 and 1; it is not
                // tied to the enabled regions.
                if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.Erase)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // The main flash is blank-checked after the erase steps, so a BCE 4 job confirms
                // the array was actually cleared.
                if ((jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck && enabledRegions.Contains(0)) || jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.BlankCheck)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, new int[] { 0 }));
                }

                // With no region enabled the first flow still runs its pre and post operations,
                // but it programs and verifies nothing.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    switch (jobProcessEnum)
                    {
                        // The data is programmed before it is verified; verify only compares
                        // directly.
                        case (int)JobProcess.Program:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                    
                }
                    
            }
            else if (type == ExecutionFlowType.Software)
            {
                Parameters.JobOperation = JobOperation.Read;

                // CRC
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    // The second flow only reads back the enabled regions, which is why JobOperation
                    // is set to Read first.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    // Unlike the first flow, the second flow rejects an empty or null region list,
                    // since it would yield no checksum.
                    throw new ViperException(ErrorCodes.WARNING_CONSTRUCT_OQ_NO_ENABLED_REGION,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post-region operations are appended in both flows, so the status/config and security
            // register steps always run last.
            foreach (var operation in PostRegionOperations)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, operation));
            }

            return operationQueue;
        }


        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            CheckForOtpData(MemoryRanges);

            var jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
            // Only a warning is raised here: an erase with verify only is allowed, and the job
            // continues.
            if (Convert.ToInt32(JobProcessEnum) == (int)JobProcess.Verify)
            {
                if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcessEnum == (int)JobBceProcess.Erase)
                {
                    errors.Add(new DriverValidationError((int)JobStatus.WARNING_BLANK_CHECK_ERASE_SELECTED, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }

            // The shared checks run over both operation sets after the OTP flags are refreshed.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        public void CheckForOtpData(IList<MemoryRange> currentRange)
        {
            // The flags are rebuilt from scratch on every validation, so a range removed since the
            // last run no longer leaves its bit set.
            OtpDataFlags = 0x00;

            foreach (var range in currentRange)
            {
                // Region 1 (customer OTP) sets bit 0x02; for example, ranges in both OTP regions
                // give 0x03.
                if (range.MemoryRegionIndex == 1)
                {
                    OtpDataFlags |= 0x02;
                }

                if (range.MemoryRegionIndex == 2)
                {
                    OtpDataFlags |= 0x01;
                }
            }
            
            Logger.Info($" OTP Flag = 0x{OtpDataFlags:X2} ");
        }

    }
}
