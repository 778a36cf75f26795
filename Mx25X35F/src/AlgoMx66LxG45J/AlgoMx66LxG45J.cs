/*
 * Defines the driver for a 2-Gbit serial NOR flash part, built on the AlgoMx25X35F base. The
 * constructor sets the device identity, sizes and feature flags, then derives the DriverId and the
 * FootNotes text from them. Init turns those values into command parameters and one shared
 * settings object, and uses them to build the memory regions and the pre, post and erase
 * operations. ConstructOperationQueue then picks those operations by list position for each flow,
 * so Init must run before it. Validate checks OTP data and the operation lists.
 */
namespace Mx25X35F.AlgoMx66LxG45J
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Newtonsoft.Json;
    using AlgoApi;
    using AlgoFoundation;
    using AlgoDioBase.StdOperations;
    using AlgoCaltatraMx25;
    using AlbeRo.Viper.DriverInterface.Driver;
    using ViperExceptions;

    public class AlgoMx66LxG45J : AlgoMx25X35F
    {
        /// <summary>
        /// The flags set here are read again further down and in Init. Change them before the
        /// DriverId and FootNotes lines, or the id and the text will not match the behaviour.
        /// </summary>
        public AlgoMx66LxG45J() : base()
        {
            this.Name                 = "Macronix Support";
            this.ReleaseStatus        = DriverReleaseStatus.Supported;
            this.AlgoTypeVersion      = 1;
            this.Version              = 1;
            this.AlgoFlavor           = 0;

            this.Keywords             = "Serial Flash Memory";
            this.DeviceId             = 0xC1B8;
            this.MemorySize           = "2-Gbit";
            this.Manufacturer         = ManufacturerList.Macronix;
            this.DeviceMenuName       = "MX66L2G43JXRI08";
            this.PartNamesString      = "MX66L2G43JXRI08";
            this.DevicePackage        = "BGA24";
            this.AdapterListString    = "110119";
            this.ChipId               = new byte[] {0xC2, 0x20, 0x1C };
            this.PageSize             = 0x100; // Programming Page Size
            // 0x100000 pages of 0x100 bytes give 0x10000000 bytes, which is 268,435,456 bytes or 2
            // Gbit. Init compares this count with 65536 to choose the command set.
            this.NumUserPages         = 0x100000; // 2-Gbit

            this.FactoryEnabledQeBit  = false; // Do not enable Quad Bit
            this.SrwpBitEnabled       = true;  // Enable SRWD (status register write disable)
            this.IoVoltage            = VoltageLevel.Voltage33;

            // Enables the Factory Mode for NOR Flash device
            this.Wren2CommandEnabled  = true; //Also known as factory mode

            // Enables the Factory OTP Area 
            this.FactoryOtpEnabled    = true;

            this.PinResourceFilter = new string[] {
                                                    "EX1&SKIP",
                                                    "EX9",      // SPI
                                                    "EX10",     // SPI
                                                    "EX11",     // SPI
                                                    "EX12",     // SPI
                                                    "EX17",     // Interspersed Read
                                                    "EX18&SKIP"
                                                  };
            // The id is computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor. It must
            // follow their assignments, and changing any of them changes the id.
            this.DriverId             = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

            // Algorithm Settings
            this.ClockSpeed           = ClockFrequency.Clk12MHz;
            this.InitTimeoutMs        = 3000;
            // Both timeouts are in milliseconds and are copied into the shared settings in Init.
            this.BusyTimeoutMs        = 500;

            // The footnote text is built piece by piece. The status-register lines depend on the
            // same flags that Init uses for the status mask and the post-operation write, so the
            // text and the behaviour stay in step.
            this.FootNotes = @"Register definition:
Status Register : B7 - B0
  Bit        Name                              Settings:";
            // When SrwpBitEnabled is false, the bit 7 line is left out. Init then uses mask 0x7C
            // (bits 6-2) instead of 0xFC (bits 7-2).
            if (this.SrwpBitEnabled)
            {
                this.FootNotes += @"
   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled";
            }
            // With FactoryEnabledQeBit false, as set above, the changeable Quad Enable line is
            // shown. The post operation in Init then writes 0x00 rather than 0x40 to the status
            // register.
            if (this.FactoryEnabledQeBit)
            {
                this.FootNotes += @"
   6         Quad Enable                       1: Enabled (default) (cannot be changed)";
            }
            else
            {
                this.FootNotes += @"
   6         Quad Enable                       0: Disabled, 1: Enabled";
            }
            this.FootNotes += @"
  5-2        Block Protection Bits[3:0]        See Protected Area table

Configuration Register : B7 - B0
  Bit        Name                              Settings:
   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)

Security Register : B7 - B0
  Bit        Name                              Settings:
   7         Write Protection Select           0: Block(Default) 1: Sector (OTP)
   1         Lock-down Secured OTP(1st 4k)     0: Unlocked 1: Locked (OTP)
   0         Lock-down Secured OTP(2nd 4k)     0: Nonfactory lock 1: Factory lock

Lock Register : B15 - B0
  Bit        Name                              Settings:
   6         Solid Protection Bit(SPB)Lockdown 1: SPB Changeable(Default) 0: Freeze SPB";

            // The same flag also goes into the shared settings in Init, so this label matches what
            // the operations do.
            if (this.Wren2CommandEnabled)
            {
                this.DriverFeature = "Factory Mode Support";
                this.FootNotes += @"

This Version does support Factory Mode - Enhanced performance on programming and erase.";
            }
            else
            {
                this.DriverFeature = "Standard Support";
            }

            // The count is derived from the total byte size, 0x100 × 0x100000. It is printed below
            // as the valid index range 0 to count minus 1.
            long spbRegisters = AlgoMx25X35FSecuritySettings.SpbRegistersCount(this.PageSize * this.NumUserPages);


            this.FootNotes += $@"

WPSEL:
    When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.
    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1.
    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value.

Sector Protection Mode:
    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.
    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.";

            this.FootNotes += $@"
    This device has {spbRegisters} SPB registers, indexed 0 - {spbRegisters - 1}";

            this.FootNotes += @"

    To set a single SPB register, enter its index
    Example: To set SPB at index 13, enter 13

    To set a range of SPB registers, separate the low and high register indexes with a hyphen
    Example: To set SPBs at indexes 3 - 17, enter 3-17

    To specify multiple indexes or ranges, separate the indexes or ranges with a comma
    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            this.FootNotes += @"

    Additional Notes: 
    4k Customer OTP Area:
        - May be locked by the customer (Lock-Down secured OTP bit in the security register)
    4k Factory OTP Area:
        - May only be locked by the factory
        - May contain unique identifiers placed by the factory";
            // Records the FPGA API level. Init relies on the same level when it casts FpgaApi to
            // AlgoFpgaApiv04.
            this.AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        // Custom Regions that are save to the database but are not detected programatically.
        [MemoryRegion("Customer OTP")]
        public AlgoMx25Otp Otp { get; set; }

        /// <summary>
        /// This stays null unless FactoryOtpEnabled is true when Init runs.
        /// </summary>
        [MemoryRegion("Factory OTP")]
        public AlgoMx25Otp FactoryOtp { get; set; }

        /// <summary>
        /// Builds every runtime object from the constructor values, so it must run after the
        /// constructor and before the queue is built. The as cast yields null when FpgaApi is not
        /// an AlgoFpgaApiv04, and every object below receives FpgaApiV04.
        /// </summary>
        public override void Init()
        {
            this.AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            this.PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // Sets FPGA API to the API v04 version
            this.FpgaApiV04 = this.FpgaApi as AlgoFpgaApiv04;

            // These are the default read and program commands. The block below replaces all three
            // for larger devices, changing the opcode and the fourth numeric argument from 3 to 4.
            var readQuad = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0x0, 8);

            var readDual = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0x0, 8);

            var pageProgramQuad = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 4, 4, 3, 0x00, 0x00,
                5, 6, 0xFC, 0x00, 0xFF);

            // 0x100000 is above 65536, so with this constructor's values the replacement commands
            // are always the ones used.
            if (this.NumUserPages > 65536)
            {
                readDual = new SQspiCommandParameters("Read Dual", 0x3C, 1, 1, 2, 4, 0x0, 8);

                readQuad = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 4, 0x0, 8);

                pageProgramQuad = new SQspiCommandParameters("Page Programming Quad", 0x3E, 1, 4, 4, 4, 0x00, 0x00,
                    5, 6, 0xFC, 0x00, 0xFF);
            }

            // One settings object is shared by every region and operation created below. Later
            // writes to it, such as JobOperation in ConstructOperationQueue, are seen by all of
            // them.
            this.Parameters = new AlgoMx25AlgorithmSettings(this)
            {
                DutId = this.DutId,
                PageSize = this.PageSize,
                OtpPageSize = 16,
                NumUserPages = this.NumUserPages,
                ClockSpeed = this.ClockSpeed,
                DataWidth = this.DataWidth,
                DataMode = this.DataMode,
                IoVoltage = this.IoVoltage,
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                EraseTimeoutMs = this.EraseTimeoutMs,
                ChipId = this.ChipId,
                BlankState = this.BlankState,
                StatusRegisterMask = this.SrwpBitEnabled ? (byte)0xFC : (byte)0x7C,
                ConfigurationRegisterMask = 0x08,
                SecurityRegisterMask = 0x82,
                Wren2CommandEnabled = this.Wren2CommandEnabled
            };

            // The flash region is added before the OTP regions, so MemoryRegions holds them in the
            // order flash, customer OTP, factory OTP.
            var flashMetadata = new Dictionary<string, string>();
            this.FlashCrc32 = new FlashOperationCrc32("Flash", this.NumUserPages, flashMetadata, this.FpgaApiV04,
                this.Parameters, readDual, readQuad, pageProgramQuad);
            this.MemoryRegions.Add(this.FlashCrc32);

            // The same metadata dictionary instance is passed to both OTP regions.
            var otpMetadata = new Dictionary<string, string>();
            // Both OTP regions read with the dual command, not the quad one. The final argument, 0
            // here and 2 below, tells the two OTP instances apart.
            this.Otp = new AlgoMx25Otp("4k Customer OTP Area", 32, otpMetadata, this.FpgaApiV04,
                this.Parameters, readDual, pageProgramQuad, 0);
            this.MemoryRegions.Add(Otp);

            if (this.FactoryOtpEnabled)
            {
                this.FactoryOtp = new AlgoMx25Otp("4k Factory OTP Area", 32, otpMetadata, this.FpgaApiV04,
                    this.Parameters, readDual, pageProgramQuad, 2);
                this.MemoryRegions.Add(FactoryOtp);
            }

            this.PowerUp = new PowerUpOperation(this.FpgaApiV04, this.Parameters);
            this.PowerDown = new PowerDownOperation(this.FpgaApiV04, this.Parameters);

            // ConstructOperationQueue takes these by index 0 to 4. Inserting or reordering an
            // entry changes which step runs at each position.
            this.PreRegionOperations.Add(new AlgoMx25X35FDummyRead(this.FpgaApiV04));
            this.PreRegionOperations.Add(new IdCheckOperation(this.FpgaApiV04, this.Parameters));
            this.PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(this.FpgaApiV04, this.Parameters)); // Special requirement for OTP regions
            this.PreRegionOperations.Add(new AlgoMx25X35FClearSpb(this.FpgaApiV04, this.Parameters, true, false, false));
            this.PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(this.FpgaApiV04, this.Parameters, 0x40, 0x00));

            // Every post operation is queued in the Unit and Software flows, in this order. The
            // status value is 0x40 only when FactoryEnabledQeBit is set.
            this.PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(this.FpgaApiV04, this.Parameters, (byte)(this.FactoryEnabledQeBit ? 0x40 : 0x00), 0x00));
            this.PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(this.FpgaApiV04, this.Parameters));
            this.PostRegionOperations.Add(new AlgoMx25X35FPpmLockRegisterSpm(this.FpgaApiV04, this.Parameters));
            this.EraseOperation = new AlgoMx25X35FErase(this.FpgaApiV04, this.Parameters);
        }

        /// <summary>
        /// The empty anonymous objects serialize as {}, so the result is always
        /// {"Version":1,"Status":{},"Security":{}}.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var status = new { };
            var security = new { };

            // Both register objects are sent empty, after the version 1.
            return JsonConvert.SerializeObject(new { Version = 1, Status = status, Security = security });
        }

        /// <summary>
        /// Builds the ordered step list for one job. The dummy read and ID check come first, then
        /// flow-specific steps, then every post operation. Flow types other than Unit and Software
        /// get only the first two steps and the post operations, and JobOperation is left
        /// unchanged.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();

            // The enum is compared as an int against the JobProcess values in the code below.
            int jobProcess = Convert.ToInt32(this.JobProcessEnum);

            queue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[0], null));
            queue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[1], null));

            if (type == ExecutionFlowType.Unit)
            {
                // Any job process other than Program is treated as Verify here.
                this.Parameters.JobOperation = jobProcess == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;

                // The unlock and clear steps run only on the program path. A verify job leaves
                // the OTP, SPB and register settings untouched.
                if (this.Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[2], null)); // Disable OTP Lock
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[3], null)); // Disable SPB Lock
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[4], null)); // Clear status and configuration registers
                }

                // Traced cases: BlankCheckEraseBlankCheck queues BlankCheck, Erase, EraseVerify;
                // BlankCheckErase queues Erase, EraseVerify; Erase queues only Erase; BlankCheck
                // queues only EraseVerify. Any other value adds nothing.
                var bceProcess = Convert.ToInt32(this.JobBceProcessEnum);

                if (bceProcess == (int)JobBceProcess.BlankCheckEraseBlankCheck) queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                if (bceProcess == (int)JobBceProcess.BlankCheckEraseBlankCheck || bceProcess == (int)JobBceProcess.BlankCheckErase || bceProcess == (int)JobBceProcess.Erase) queue.Enqueue(new DriverOperation(DriverOperationType.Erase, this.EraseOperation, null));
                if (bceProcess == (int)JobBceProcess.BlankCheckEraseBlankCheck || bceProcess == (int)JobBceProcess.BlankCheckErase || bceProcess == (int)JobBceProcess.BlankCheck) queue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));

                // With no regions enabled, the Unit flow still runs the ID check, any erase steps
                // and the post operations, without throwing.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // A process value other than Program or Verify adds no region step here,
                    // although JobOperation was set to Verify.
                    switch (jobProcess)
                    {
                        case (int)JobProcess.Program:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Software)
            {
                // The Software flow reads back the regions through a Verify step only. It skips
                // the unlock, clear and erase steps.
                this.Parameters.JobOperation = JobOperation.Read;

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    // The Software flow has nothing to do without a region, so an empty or null list is
                    // rejected instead of producing a queue of register writes only.
                    throw new ViperException(AlgoFoundation.ErrorCodes.FunctionInvalidParameters, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post Operation
            foreach (var item in this.PostRegionOperations)
            {
                // Post operations are queued with the Pre operation type and no region list, after
                // all region steps.
                queue.Enqueue(new DriverOperation(DriverOperationType.Pre, item, null));
            }

            return queue;
        }

        /// <summary>
        /// Checks the OTP data in MemoryRanges first, then passes both sets of pre and post lists
        /// to the base validation, whose result is returned.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            CheckForOtpData4K(this.MemoryRanges);

            return base.ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
        }
    }
}
