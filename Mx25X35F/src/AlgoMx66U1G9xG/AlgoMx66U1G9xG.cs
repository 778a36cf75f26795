/*
 * Defines the driver for a 512-Mbit serial flash, plus one pre-operation that checks security-area
 * lock bits. The constructor sets the device constants and builds the footnote text. Init then
 * builds the command sets, one shared settings object, the memory regions, and the ordered pre-,
 * post- and erase operations, choosing between two sets by the xU94 and xU93 flags.
 * ConstructOperationQueue turns a flow type and the enabled regions into a queue, picking
 * pre-operations by position, so it relies on the order in which Init adds them. Validate records
 * which security areas hold data, and AlgoMx66U1G9xG_CheckSecurityFlag later compares those flags
 * with Status Register 2 before programming.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

using ViperExceptions;
using AlgoApi;
using AlgoDioBase;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;
using AlgoFoundation;
using AlgoDioBase.StdOperations;
using AlgoCaltatraMx25;
using Mx25X35F;
using Mx25X35F.AlgoMx66Xxx59G;

namespace Mx25X35F.AlgoMx66U1G9xG
{
    public class AlgoMx66U1G9xG : AlgoMx25X35F
    {
        /// <summary>
        /// Selects the xU94 set of footnotes, regions and operations; the constructor sets it true.
        /// </summary>
        public bool xU94 { get; set; }
        /// <summary>
        /// Selects the xU93 set; the constructor sets it false. Init uses separate if blocks for
        /// regions and early pre steps, but if/else-if for the SPB clear and the post steps, where
        /// xU94 takes precedence if both are set.
        /// </summary>
        public bool xU93 { get; set; }

        /// <summary>
        /// Assigned only on Init's xU94 path; they stay null otherwise.
        /// </summary>
        public AlgoMx66U1G9xG_SecurityArea SecurityArea1 { get; set; }
        public AlgoMx66U1G9xG_SecurityArea SecurityArea2 { get; set; }
        public AlgoMx66U1G9xG_SecurityArea SecurityArea3 { get; set; }

        public AlgoMx66U1G9xG()
            : base()
        {
            Name = "Macronix Support";

            xU94 = true;
            xU93 = false;

            DriverFeature = "Standard Support";
            ReleaseStatus = DriverReleaseStatus.PROD;

            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;

            Keywords = "Serial Flash Memory";
            DeviceId = 66439;
            MemorySize = "512-Mbit";
            Manufacturer = ManufacturerList.Macronix;
            DeviceMenuName = "MX25U51294GXDJ08";
            PartNamesString = "MX25U51294GXDJ08";
            DevicePackage = "BGA24";
            AdapterListString = "110119,210119,310119";
            ChipId = new byte[] { 0xC2, 0x25, 0x3A };

            PageSize = 256;
            // 256-byte pages times 262144 pages gives 67,108,864 bytes, the 512 Mbit of
            // MemorySize. This same product sizes the SPB count below.
            NumUserPages = 262144;

            StatusRegisterMask = 0xFC;
            // Computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must follow
            // their assignments; placed earlier it would use their prior values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ClockSpeed = ClockFrequency.MHZ_94;
            IoVoltage = VoltageLevel.V1_8;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // Both footnote blocks assign rather than append, so if both flags were set the xU93
            // text would replace this one. With the constructor's values only this block runs.
            if (xU94)
            {
                FootNotes =
                    "Register definitions: \n\n" +

                    "Status Register 1: B7 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "   7        Status Register Protect 1           0: Disable (Default), 1: Enable\n" +
                    "   6        Top/Bottom Select                   0: Top (Default), 1: Bottom\n" +
                    "  5-2       Block Protect [3:0]                 See Block Protect Table\n\n" +

                    "Status Register 2: B7 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "   6        Top/Bottom Select                   0: Top (Default), 1: Bottom\n" +
                    "  5-3       Lock Bit [3:1]                      0: Unlock (Default), 1: Lock (OTP)\n" +
                    "   1        Quad Enable                         1: Quad Enable (Permanent)\n\n" +

                    "Status Register 3: B7 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "  6-5       Output Driver Strength [1:0]        00: 120%, 01: 100% (Default), 10: 85%, 11: 50%\n" +
                    "   2        WPS                                 0: Block Protection Mode (Default), 1: Advanced Sector Protection Mode\n" +
                    "   1        ADP                                 0: 3-Byte Address (Default), 4-Byte Address\n\n" +

                    "Status Register 4: B7 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "  6-5       Dummy Cycle [1:0]                   See Dummy Cycle Table\n" +
                    "   3        PBE Bit                             0: Disable (Default), 1: Enable\n\n" +

                    "Lock Register 4: B15 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "   6        SPBLKDN                             1: SPB Changeable (Default), 0: Freeze SPB (OTP)\n";
            }

            if (xU93)
            {
                FootNotes =
                    "Register definitions: \n\n" +

                    "Status Register: B7 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "   6        Quad Enable                         1: Quad Enable (Permanent)\n" +
                    "  5-2       Block Protect [3:0]                 See Block Protect Table\n\n" +

                    "Configuration Register: B7 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "   3        Top/Bottom Select                   0: Top (Default), 1: Bottom (OTP)\n\n" +

                    "Security Register : B7 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "   7        Write Protection Select             0: Normal WP Mode (Default) 1: Individual Mode (OTP)\n" +
                    "   1        Lock-down Secured OTP               0: Unlocked 1: Locked (OTP)\n\n" +

                    "Lock Register : B15 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    "   6        Solid Protection Bit Lock Down      1: SPB Unlocked (Default) 0: SPB Locked (OTP)\n" +
                    "   2        Password Protection Mode Lock       1: Solid Protection Mode (Default) 0: Password Protection Mode Enable (OTP)\n\n" +

                    "Password Register : B63 - B0\n" +
                    "  Bit       Name                                Settings:\n" +
                    " 63-0       Hidden Password                     64 Bit Password (OTP)\n";
            }

            // The count and its last index (count minus one) are written into the footnote so
            // users know the valid range for SPB index entries.
            long spbCount = AlgoMx66U1G9xG_SpbRegister.SpbRegistersCount(PageSize * NumUserPages);
            FootNotes += "\n    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.\n" +
                                "    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.";
            FootNotes += "\n    This device has " + spbCount + " SPB registers, indexed 0 - " + (spbCount - 1);
            FootNotes += "\n\n" +
                "    To set a single SPB register, enter its index\n" +
                "    Example: To set SPB at index 13, enter 13\n\n" +

                "    To set a range of SPB registers, separate the low and high register indexes with a hyphen\n" +
                "    Example: To set SPBs at indexes 3 - 17, enter 3-17\n\n" +

                "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\n" +
                "    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            if (xU93)
            {
                FootNotes += "\n\nAdditional Notes: \n1. The last 4096 bits of the OTP Area may have been programmed with a unique identification number by the factory.\n" +
                                "   If the device has been programmed with a unique identification number, programming of the last 4096 bits of the OTP area must be avoided";
            }

            PinResourceFilter = new String[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };

            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        public override void Init()
        {
            // The adapter and part-name lists are rebuilt from the constructor's strings each time
            // Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04; every region and
            // operation below receives this field.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Five command sets are built once and shared by reference. The flash uses the quad
            // read and quad page program, the security areas use the security-area read and write,
            // and the OTP region uses the dual read with the quad page program.
            SQspiCommandParameters spiRead = new SQspiCommandParameters("Read Dual", 0x3C, 1, 1, 2, 4, 0, 8);
            SQspiCommandParameters spiReadQuad = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 4, 0, 8);
            // The page program command carries the same trailing polling arguments (5, 6, 0xFC, 0,
            // 255) as the security area write below.
            SQspiCommandParameters spiWrite = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0, 5, 6, 0xFC, 0, 255);
            SQspiCommandParameters spiReadOtp = new SQspiCommandParameters("Verify Security Area", 0x48, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters spiWriteOtp = new SQspiCommandParameters("Write Security Area", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 255);

            //Set Algorithm Settings
            // Regions and operations are given this settings object, so it must be assigned before
            // any of them is constructed.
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
                StatusRegisterMask = StatusRegisterMask,
                SecurityAreaErasable = xU94,
                StatusRegisterMask4 = new byte[] { 0xFC, 0x7A, 0x66, 0x68 },
                ConfigurationRegisterMask = 0x8,
                SecurityRegisterMask = 0x82,
            };

            //Create Regions
            IDictionary<String, String> dict = new Dictionary<string, string>();
            // The flash region is added first, so it takes region index 0; StoreCurrentImageSizes
            // relies on the security areas following at indexes 1-3.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, dict, FpgaApiV04, Parameters, spiReadQuad, spiWrite);
            MemoryRegions.Add(FlashCrc32);
            IDictionary<String, String> dict2 = new Dictionary<string, string>();
            // The three security areas differ only in their name and their final constructor
            // value, and they share the same dict2 instance.
            if (xU94)
            {
                SecurityArea1 = new AlgoMx66U1G9xG_SecurityArea("Security Area 1", 2, dict2, FpgaApiV04, Parameters, spiReadOtp, spiWriteOtp, 0x10);
                MemoryRegions.Add(SecurityArea1);
                SecurityArea2 = new AlgoMx66U1G9xG_SecurityArea("Security Area 2", 2, dict2, FpgaApiV04, Parameters, spiReadOtp, spiWriteOtp, 0x20);
                MemoryRegions.Add(SecurityArea2);
                SecurityArea3 = new AlgoMx66U1G9xG_SecurityArea("Security Area 3", 2, dict2, FpgaApiV04, Parameters, spiReadOtp, spiWriteOtp, 0x30);
                MemoryRegions.Add(SecurityArea3);
            }
            if (xU93)
            {
                // The xU93 path adds a single OTP region instead of the three security areas.
                Otp = new AlgoMx25Otp("8k OTP Area", 4, dict2, FpgaApiV04, Parameters, spiRead, spiWrite, 0);
                MemoryRegions.Add(Otp);
            }

            //Driver Level PowerUp and PowerDown
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            //Pre Flash and OTP Operations
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));

            // With the constructor's flags, the pre list ends up as ID check, unique ID,
            // security-flag check, status register 4 clear and SPB clear at indexes 0-4.
            // ConstructOperationQueue addresses them by these positions, so adding or reordering
            // entries here changes which operation each job step runs.
            if (xU94)
            {
                PreRegionOperations.Add(new AlgoMx66U1G9xG_UniqueID(FpgaApiV04, Parameters));
                // This is queued only for Program, so a locked security area is rejected
                // before erase or program begins.
                PreRegionOperations.Add(new AlgoMx66U1G9xG_CheckSecurityFlag(FpgaApiV04, Parameters));
                // This clear and the status register 4 post operation take the same leading
                // arguments and differ only in the binary value.
                PreRegionOperations.Add(new AlgoMx66U1G9xG_ClearStatusRegister4(FpgaApiV04, Parameters, 0, 2, 0b100100, 0));
            }
            if (xU93)
            {
                // On the xU93 path, 4-byte addressing is set up before the OTP protection check
                // and the status clear that follow it.
                PreRegionOperations.Add(new AlgoMx66Xxx59G4ByteAddress(FpgaApiV04, Parameters, true));
                PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
                PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 64, 0));
            }
            // The SPB clear is added after the flag-specific entries, so it lands at index 4, the
            // last of the Program-only pre steps.
            if (xU94)
            {
                PreRegionOperations.Add(new AlgoMx66U1G9xG_ClearSpb(FpgaApiV04, Parameters));
            }
            else if (xU93)
            {
                PreRegionOperations.Add(new AlgoMx25X35FClearSpb(FpgaApiV04, Parameters, true, true, true));
            }

            //Post Flash and OTP Operation
            if (xU94)
            {
                // Post operations are queued after the region work, in the order they are added
                // here; the Unit flow queues only the enabled ones.
                PostRegionOperations.Add(new AlgoMx66U1G9xG_StatusRegister4(FpgaApiV04, Parameters, 0, 2, 0b100000, 0));
            }
            else if (xU93)
            {
                PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, 64, 0));
            }
            if (xU94)
            {
                PostRegionOperations.Add(new AlgoMx66U1G9xG_SpbRegister(FpgaApiV04, Parameters));
                PostRegionOperations.Add(new AlgoMx66U1G9xG_LockRegister(FpgaApiV04, Parameters));
            }
            else if (xU93)
            {
                PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(FpgaApiV04, Parameters));
                PostRegionOperations.Add(new AlgoMx25X35FPasswordRegister(FpgaApiV04, Parameters, true));
                PostRegionOperations.Add(new AlgoMx25X35FPpmLockRegisterSpblkdn(FpgaApiV04, Parameters));
            }

            // Erase Operation
            EraseOperation = new AlgoMx66U1G9xG_Erase(FpgaApiV04, Parameters);
        }

        /// <summary>
        /// Returns the JSON object with ver set to 1 and empty flash and userOTP objects.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                ver = 1,
                flash = new { },
                userOTP = new { },
            });
        }

        /// <summary>
        /// Builds the job's step queue from the flow type, the job process and erase settings, and
        /// the enabled region indexes. It also sets Parameters.JobOperation on the settings object
        /// that Init shared with every region and operation.
        /// </summary>
        public override Queue<AlbeRo.Viper.DriverInterface.Driver.DriverOperation> ConstructOperationQueue(AlbeRo.Viper.DriverInterface.Driver.ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<AlbeRo.Viper.DriverInterface.Driver.DriverOperation> queue = new Queue<DriverOperation>();
            // JobProcessEnum is converted to int and compared with the JobProcess values; any
            // value other than Program makes the Unit flow's JobOperation Verify.
            int programType = Convert.ToInt32(JobProcessEnum);

            if (type == AlbeRo.Viper.DriverInterface.Driver.ExecutionFlowType.Unit)
            {
                Parameters.JobOperation = ((programType == (int)JobProcess.Program) ? JobOperation.Program : JobOperation.Verify);
                // Indexes 0 and 1 (the ID check and, on the xU94 path, the unique ID read) run for
                // every Unit job.
                queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[0]));
                queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[1]));

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // On the xU94 path, indexes 2-4 are the security-flag check, the status
                    // register 4 clear and the SPB clear, so these changes happen only for Program
                    // jobs.
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[2]));
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[3]));
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[4]));
                }

                // Worked cases: BlankCheckEraseBlankCheck queues BlankCheck, Erase and
                // EraseVerify; BlankCheckErase queues Erase and EraseVerify; Erase queues only
                // Erase; BlankCheck queues only EraseVerify; any other value queues none of them.
                int eraseType = Convert.ToInt32(JobBceProcessEnum);
                if (eraseType == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                {
                    // The blank check takes the region list, while the erase step takes
                    // EraseOperation and no regions.
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.BlankCheck, null, enabledRegions));
                }
                if (eraseType == (int)JobBceProcess.BlankCheckEraseBlankCheck || eraseType == (int)JobBceProcess.BlankCheckErase || eraseType == (int)JobBceProcess.Erase)
                {
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Erase, EraseOperation));
                }
                if (eraseType == (int)JobBceProcess.BlankCheckEraseBlankCheck || eraseType == (int)JobBceProcess.BlankCheckErase || eraseType == (int)JobBceProcess.BlankCheck)
                {
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.EraseVerify, null, enabledRegions));
                }
                // When no region is enabled, the first flow skips program and verify quietly. The
                // second flow below throws instead.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // A programType that is neither Program nor Verify adds no region steps.
                    switch (programType)
                    {
                        case (int)JobProcess.Program:
                            queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:
                            queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            // Only the Unit and Software values build steps; any other flow type gets just the
            // enabled post operations and leaves JobOperation unchanged.
            if (type == AlbeRo.Viper.DriverInterface.Driver.ExecutionFlowType.Software)
            {
                // The second flow never runs the modifying pre-operations at indexes 2-4.
                Parameters.JobOperation = JobOperation.Read;
                queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[0]));
                queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[1]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Verify, null, enabledRegions));
                }
                else
                    throw new ViperException(AlgoFoundation.ErrorCodes.NOT_DEFINED, "ConstructOperationQueue has been called without a region enabled.");
            }

            // In the Software flow, post operations run even when disabled. This is likely so their
            // settings are checked against the device.
            foreach (var op in PostRegionOperations)
            {
                // Post operations are queued with the Pre operation type, after all region steps,
                // in PostRegionOperations order.
                if (op.Enabled || type == ExecutionFlowType.Software)
                {
                    queue.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, op));
                }
            }

            return queue;
        }

        /// <summary>
        /// Security-area flags are refreshed from MemoryRanges here, so the flag check sees the
        /// ranges present at the last Validate call. After that, all four operation lists are
        /// validated together.
        /// </summary>
        public override bool Validate(ref Collection<AlbeRo.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            if (xU94)
            {
                StoreCurrentImageSizes(MemoryRanges);
            }
            else if (xU93)
            {
                CheckForOtpData4K(MemoryRanges);
            }
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Rebuilds SecurityAreaFlags from scratch. It is zeroed first so areas from an earlier job
        /// do not carry over, then one bit is set per security area that has data. Example: ranges
        /// in regions 0, 1 and 3 give 0x08 | 0x20 = 0x28, and several ranges in one region set the
        /// same bit only once. Bits 0x08, 0x10 and 0x20 match the Status Register 2 lock bits 3-5
        /// tested by the flag check.
        /// </summary>
        public void StoreCurrentImageSizes(IList<AlbeRo.Viper.DriverInterface.Driver.MemoryRange> currentRange)
        {
            SecurityAreaFlags = 0;

            foreach (var memRange in currentRange)
            {
                if (memRange.MemoryRegionIndex == 1) // Check against SA1
                {
                    SecurityAreaFlags |= 0x8; // and add Security Area 1 to the flags
                }
                if (memRange.MemoryRegionIndex == 2)
                {
                    SecurityAreaFlags |= 0x10;
                }
                if (memRange.MemoryRegionIndex == 3)
                {
                    SecurityAreaFlags |= 0x20;
                }
            }
            BaseAlgo.Logger.Info(" Security Area Flag = 0x{0:X2}", SecurityAreaFlags);
        }
    }

    /// <summary>
    /// Pre-operation that stops a Program job when a security area chosen for programming is
    /// already locked; it only reads Status Register 2 and sends no write.
    /// </summary>
    [Serializable]
    public class AlgoMx66U1G9xG_CheckSecurityFlag : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return true; } }
        public bool Enabled { get; set; }
        public string Name { get { return "Check Security Flag"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }


        /// <summary>
        /// Enabled starts true, but when this sits at pre index 2 the queue builder enqueues it
        /// without checking Enabled.
        /// </summary>
        public AlgoMx66U1G9xG_CheckSecurityFlag(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }
        public void Run()
        {
            // This holds area bits 0x08, 0x10 and 0x20 from StoreCurrentImageSizes.
            byte areaFlags = _parms.Ref.SecurityAreaFlags;
            // Read Status Register 2 (0x35) returns one byte whose bits 3-5 are the lock bits
            // listed in the footnotes as Lock Bit [3:1].
            SQspiCommandParameters spiStatusRead = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1, 0, 0, 0);
            spiApiResponse resp;
            byte[] statusRegData;
            // A failed read throws READ_FAIL before statusRegData is used.
            resp = _api.ReadDataFifo(spiStatusRead, 0, 1, 1, out statusRegData);
            if (resp.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.READ_FAIL, "Fail to Read Status Register 2 - " + resp.ResponseString);
            }
            // The mask walks 0x08, 0x10, 0x20 and 0x40. A throw needs the same bit set in both the
            // area flags and the register, so an unlocked area, or a locked area with no data,
            // passes. Example: flags 0x18 with register 0x10 throw on the second pass, at mask
            // 0x10.
            byte lockBitMask = 0x8;
            for (int i = 0; i < 4; i++)
            {
                if (((areaFlags & lockBitMask) != 0) && ((statusRegData[0] & lockBitMask) != 0))
                {
                    // The message shows the area flags and the register's lock bits masked with
                    // 0x38.
                    throw new ViperException(AlgoFoundation.ErrorCodes.MODIFY_LOCKED_VALUE, $"One or more for programming enabled Security Area " +
                        $"is already protected - Programming enabled Security Area: 0x{areaFlags:X2} - LB3-1: 0x{(statusRegData[0] & 0x38):X2}");
                }
                lockBitMask <<= 1;
            }
        }

        /// <summary>
        /// Returns false without any checks; this operation's work is all in Run.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<AlbeRo.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<AlbeRo.Viper.DriverInterface.Driver.DriverValidationError> errors)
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
        public String Get(string msg)
        {
            return null;
        }
        public String Put(String cmd)
        {
            return null;
        }
    }
}
