using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace Mx25X35F.AlgoMx25X51245G
{
    /// <summary>
    /// Algorithm Class
    /// </summary>
    public partial class AlgoMx25X51245G : AlgoMx25X35F
    {
        /// <summary>
        /// Public fields, so they can be changed after construction; Init reads them, and
        /// DefaultQuadCommand also picks the opcodes for large parts.
        /// </summary>
        public bool DefaultQuadCommand;
        public bool FastBoot;

        public AlgoMx25X51245G()
        {
            // Set the name and driver version information.
            Name = "Macronix Support";
            ReleaseStatus = DriverReleaseStatus.DRG;
            AlgoTypeVersion = 1;
            Version = 4;
            AlgoFlavor = 0;
            DefaultQuadCommand = false;
            // This value is replaced further down; the later assignments decide the result.
            FastBoot = true;

            Keywords = "Serial Flash Memory";
            DeviceId = 41409;
            MemorySize = "256-Mbit";
            Manufacturer = ManufacturerList.Macronix;
            DeviceMenuName = "MX25L25735FZ2I-10G";
            PartNamesString = "MX25L25735FZ2I-10G";
            DevicePackage = "WSON8";
            AdapterListString = "120104,320104";
            ChipId = new byte[] { 0xC2, 0x20, 0x19 };

            PageSize = 256;
            // 128 * 1024 pages of 256 bytes gives 32 MB, matching the 256-Mbit size.
            NumUserPages = 128 * 1024;

            // Reset Flags in Base Algo
            FactoryEnabledQeBit = false;
            // The constructor reads this flag when it builds the foot notes, and Init reads it for
            // the status register mask, so it has to be set before both.
            SrwpBitEnabled = true;

            IoVoltage = VoltageLevel.V3_300;
            Wren2CommandEnabled = false;
                    
            // Default to Top Quad Command
            // And possibly Bottom Quad Command
            DefaultQuadCommand = true;

            // With FastBoot false, Init never adds the FastBoot register operation.
            FastBoot = false;

            // Pin Resource Filter
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };

            // Set the driver Id
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Set timing parameters
            ClockSpeed = ClockFrequency.MHz12_5;
            // These timeouts are copied into the algorithm parameters when Init runs.
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // foot note
            FootNotes = "Register definition:\n" +
                        "Status Register : B7 - B0\n" +
                        "  Bit        Name                              Settings:";

            // The foot notes are built from the flags as they stand at this point, so any later
            // change to a flag will not show up in them.
            if (SrwpBitEnabled)
            {
                FootNotes += "\n" +
                             "   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled";
            }

            if (FactoryEnabledQeBit)
            {
                FootNotes += "\n" +
                             "   6         Quad Enable                       1: Enabled (default) (cannot be changed)";
            }
            else
            {
                FootNotes += "\n" + 
                             "   6         Quad Enable                       0: Disabled, 1: Enabled";
            }

            // Updated for Wren2 command
            FootNotes += "\n" +
                         "  5-2        Block Protection Bits[3:0]        See Protected Area table" +
                         "\n\n" +
                         "Configuration Register : B7 - B0\n" +
                         "  Bit        Name                              Settings:" + "\n" +
                         "   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)" + "\n" +
                         "\n" +
                         "Fast Boot Register : B31 - B0\n" +
                         "  Bit        Name                              Settings:" + "\n" +
                         " 31-4        FastBoot Start Address            Boundary address for start of boot code access" + "\n" +
                         "  2-1        FastBoot Start Delay              See FastBoot Delay table" + "\n" +
                         "   0         FastBoot Enable                   0: FastBoot Enable 1: FastBoot Not Enable(Default)" + "\n" +
                         "\n" +
                         "Security Register : B7 - B0" + "\n" +
                         "  Bit        Name                              Settings:" + "\n" +
                         "   7         Write Protection Select           0: Block(Default) 1: Sector (OTP)" + "\n" +
                         "   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)" + "\n" +
                         "\n" +
                         "Lock Register : B15 - B0" + "\n" +
                         "  Bit        Name                              Settings:" + "\n" +
                         "   2         Password Protection Mode Lock     1: PPM Not Enable(Default) 0: PPM Enable (OTP)" + "\n" +
                         "   1         Solid Protection Mode Lock        1: SPM Not Enable(Default) 0: SPM Enable (OTP)" + "\n" +
                         "\n" +
                         "Password Register : B63 - B0\n" +
                         "  Bit        Name                              Settings:" + "\n" +
                         " 63-0        Hidden Password                   64 bit Password (OTP)";

            // With Wren2 disabled this always takes the standard-support branch.
            if (Wren2CommandEnabled)
            {
                DriverFeature = "Factory Mode Support";

                FootNotes += "\n\n" +
                    "This Version does support Factory Mode - Enhanced performance on programming and erase.";
            }
            else
            {
                DriverFeature = "Standard Support";
            }

            // The SPB count depends on the total byte size, 256 * 131072 = 33554432 here, because
            // small sectors at the ends and 64KB blocks elsewhere each get one register.
            long spbCount = AlgoMx25X35FSecuritySettings.SpbRegistersCount(PageSize * NumUserPages);

            FootNotes += "\n\n" +
                        "WPSEL:\n" +
                        "    When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.\n" +
                        "    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1.\n" +
                        "    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value.\n" +
                        "\n" +
                        "Sector Protection Mode:\n" +
                        "    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.\n" +
                        "    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.\n";

            // Indexes shown to the user run from 0 to count-1, which matches the range syntax
            // explained below.
            FootNotes += $"    This device has {spbCount:F0} SPB registers, indexed 0 - {spbCount - 1:F0}";

            FootNotes += "\n" +
                        "\n" +
                        "    To set a single SPB register, enter its index\n" +
                        "    Example: To set SPB at index 13, enter 13\n" +
                        "\n" +
                        "    To set a range of SPB registers, separate the low and high register indexes with a hyphen\n" +
                        "    Example: To set SPBs at indexes 3 - 17, enter 3-17\n" +
                        "\n" +
                        "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\n" +
                        "    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            FootNotes += "\n" +
                "\n" +
                "Additional Notes: \n" +
                "    1. The first 128 bits of the OTP Area may have been programmed with a unique identification number by the factory.\n" +
                "    If the device has been programmed with a unique identification number, programming of the first 128 bits of the OTP area must be avoided";

            // This must match the FPGA API version that Init casts to.
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        public override void Init()
        {
            // Fill AdapterIds array from string
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Get a (local) copy of the API, so we don't have to do this cast all the time
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Define/Initialize connections
            // Define Meta Data: Commands from datasheet 
            // Ordered Group Read
            SQspiCommandParameters DUAL_READ = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters QUAD_READ = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters QUAD_PROGRAM = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 4, 4, 3, 0, 0, 5, 6,
                0xFC, 0x00, 0xFF);

            // If there is more than 16MB of memory
            if (NumUserPages > (64 * 1024))
            {
                // Ordered Group Read
                DUAL_READ = new SQspiCommandParameters("Read Dual", 0x3C, 1, 1, 2, 4, 0, 8);
                QUAD_READ = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 4, 0, 8);
                QUAD_PROGRAM = new SQspiCommandParameters("Page Programming Quad", 0x3E, 1, 4, 4, 4, 0, 0,
                   5, 6, 0xFC, 0x00, 0xFF);

                // When set, the 4-byte variants keep the 0x3B/0x6B/0x38 opcodes but still send 4
                // address bytes.
                if (DefaultQuadCommand)
                {
                    DUAL_READ = new SQspiCommandParameters("Read Dual", 0x3B, 1, 1, 2, 4, 0, 8);
                    QUAD_READ = new SQspiCommandParameters("Read Quad", 0x6B, 1, 1, 4, 4, 0, 8);
                    QUAD_PROGRAM = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 4, 4, 4, 0, 0,
                        5, 6, 0xFC, 0x00, 0xFF);
                }
            }

            // Define Algorithm Parameters.
            AlgoMx25AlgorithmSettings parameters = new AlgoMx25AlgorithmSettings(this);
            parameters.DutId = DutId;
            parameters.PageSize = PageSize;
            parameters.OtpPageSize = 256;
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

            // Configure mask to support SRWP Bit Toggle
            // Should support six bit if SRWP is enabled
            parameters.StatusRegisterMask = Convert.ToByte(SrwpBitEnabled == true ? 0xFC : 0x7C);
            // Only bit 3, the TB bit, is handled in the configuration register.
            parameters.ConfigurationRegisterMask = 0x08;
            // 0x82 covers bit 7 (WPSEL) and bit 1 (secured OTP lock-down), matching the security
            // register table in the foot notes.
            parameters.SecurityRegisterMask = 0x82;
            parameters.Wren2CommandEnabled = Wren2CommandEnabled;

            Parameters = parameters;

            // Create operations
            IDictionary<string, string> flashOptions = new Dictionary<string, string>();

            // Flash region
            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32(
                "Flash",
                NumUserPages,
                flashOptions,
                FpgaApiV04,
                Parameters,
                DUAL_READ,
                QUAD_READ,
                QUAD_PROGRAM
                );

            MemoryRegions.Add(FlashCrc32);

            // OTP Area
            IDictionary<string, string> otpOptions = new Dictionary<string, string>();

            // The OTP region reads only with the quad read command and uses the same program
            // command as the flash region.
            Otp = new AlgoMx25Otp(
                "4k OTP Area",
                2,
                otpOptions,
                FpgaApiV04,
                Parameters,
                QUAD_READ,
                QUAD_PROGRAM,
                0);

            MemoryRegions.Add(Otp);

            // Power Up
            PowerUp = new AlgoDioBase.StdOperations.PowerUpOperation(FpgaApiV04, Parameters);

            // Power Down
            PowerDown = new AlgoDioBase.StdOperations.PowerDownOperation(FpgaApiV04, Parameters);

            // Pre-region setup
            PreRegionOperations.Add(new AlgoMx25X35FDummyRead(FpgaApiV04));
            // The ID check must stay at index 1 so that it runs on every flow.
            PreRegionOperations.Add(new AlgoDioBase.StdOperations.IdCheckOperation(FpgaApiV04, Parameters));

            // Check the status registers for OTP protections
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(
                FpgaApiV04,
                Parameters));

            // Clear all SPBs
            PreRegionOperations.Add(new AlgoMx25X35FClearSpb(
                FpgaApiV04,
                Parameters,
                true, false, false));            

            // Clear Status and Configuration Registers
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(
                FpgaApiV04,
                Parameters,
                0x40, 0x00));

            // Post-region setup

            // Status and Configuration Registers
            PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(
                FpgaApiV04,
                Parameters,
                (Byte)(FactoryEnabledQeBit == true ? 0x40 : 0x00), 0x00));

            // FastBoot register
            if (FastBoot == true)
            {
                PostRegionOperations.Add(new AlgoMx25X35FFastBootRegister(
                    FpgaApiV04,
                    Parameters));
            }

            // Security Settings
            PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(
                FpgaApiV04,
                Parameters
                ));

            // PPM Password
            PostRegionOperations.Add(new AlgoMx25X35FPasswordRegister(
                FpgaApiV04,
                Parameters,
                false
                ));

            // Always program the SPM lock bit
            PostRegionOperations.Add(new AlgoMx25X35FPpmLockRegisterSpm(
                FpgaApiV04,
                Parameters
                ));

            // Erase
            EraseOperation = new AlgoMx25X35FErase(
                FpgaApiV04,
                Parameters);
        }

        /// <summary>
        /// Driver Validation
        /// </summary>
        /// <param name="errors">List of errors</param>
        /// <returns>true if valid</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // This runs before the operations are validated, so its effect on the memory ranges is
            // applied before the check.
            CheckForOtpData4K(MemoryRanges);

            return ValidateOperations(
                ref errors,
                PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Overloaded constructor to create a queue based on the execution type.
        /// </summary>
        /// <param name="type">Execution type to be run.</param>
        /// <param name="enabledRegions">Enabled memory regions</param>
        /// <returns>Queue of driver operations to execute.</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // The job process enum is compared as an integer; 0 is the program/verify job.
            int jobID = Convert.ToInt32(JobProcessEnum);

            // **************************************************************************
            // Prologue - always has to be done.
            // Pre-region portion
            queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0], null));
            // Only the first two pre-region operations, the dummy read and the ID check, run on
            // every flow; this relies on their being added first in Init.
            queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1], null));

            if (type == ExecutionFlowType.Unit)
            {
                // A job ID of 0 selects the full flow; any other value only verifies,
                // which skips the protection checks and register clearing below.
                Parameters.JobOperation = (jobID == (int)JobProcess.Program) ? JobOperation.Program : JobOperation.Verify;

                // If we will be performing operations that will require us to enter or exit buffer mode
                // e.g. Initialize calls DataEntry, operations may modify memory
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // Indexes 2 to 4 are the OTP protection check, the SPB clear and the
                    // status/config clear, in the order Init adds them; reordering
                    // PreRegionOperations changes which steps run here.
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2], null));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[3], null));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[4], null));
                }

                // Which erase and blank-check steps get queued depends on the BCE mode.
                int jobBceId = Convert.ToInt32(JobBceProcessEnum);

                if (jobBceId == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                {
                    // Only BCE 4 queues the blank check before erase.
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // If the driver operations are to operate in full mode or in bce mode when erase is the operation
                if (jobBceId == (int)JobBceProcess.BlankCheckEraseBlankCheck ||
                    jobBceId == (int)JobBceProcess.BlankCheckErase ||
                    jobBceId == (int)JobBceProcess.Erase)
                {
                    // Erase is queued for BCE 4, 3 and 1, so BCE 2 never erases.
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }

                // If the driver operations are to operate in full mode or in bce mode when program is the operation
                if (jobBceId == (int)JobBceProcess.BlankCheckEraseBlankCheck ||
                    jobBceId == (int)JobBceProcess.BlankCheckErase ||
                    jobBceId == (int)JobBceProcess.BlankCheck)
                {
                    // Blank check is queued for every BCE mode except erase only (1).
                    queue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));
                }

                // If there are enabled memory regions
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (jobID)
                    {
                        // Job 0 programs and verifies; job 1 verifies only. Any other job ID queues
                        // no region step.
                        case (int)JobProcess.Program:
                            // Program/Verify only
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:
                            // Verify Solo
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Software)
            {
                Parameters.JobOperation = JobOperation.Read;

                // If there are enabled memory regions
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Passing in null messes up the memory region number, need to pass in enabled RegionIndex
                    queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    // The second flow has nothing to extract without a region, so an empty or
                    // null region list fails the whole queue build rather than returning only
                    // prologue and epilogue steps.
                    throw new ViperException(AlgoFoundation.ErrorCodes.RESOURCES, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // **************************************************************************
            // Epilogue - always has to be done.
            // Post-region portion
            foreach (IRun operation in PostRegionOperations)
            {
                // Post-region steps run for every flow type, including the second flow, in the order
                // Init added them.
                queue.Enqueue(new DriverOperation(DriverOperationType.Pre, operation, null));
            }

            return queue;
        }

        public override string CollectDeviceInfo()
        {
            // Both sticky data objects are new and empty, so the JSON returned here carries no
            // device state read from the chip.
            var stickyOperationData = new { };
            var stickyAlgoInput = new { };

            var debugData = new { Version = 1, StickyOperationData = stickyOperationData, StickyAlgoInput = stickyAlgoInput };

            // Return it back as a serialized JSON string
            return JsonConvert.SerializeObject(debugData);
        }
    }
}
