/*
 * Describes one 1.8 V, 64 Mbit serial flash part for the device programmer framework and builds
 * the steps that program, verify or read it. The constructor fills in fixed part data and
 * assembles the register help text from three flags. Init then copies that data into one settings
 * object and creates the flash region, two OTP regions and the pre- and post-region operations,
 * all bound to the same FPGA API and settings. ConstructOperationQueue later picks from those
 * lists by position and by the job and erase-mode values, so Init must run before it. Validate
 * checks OTP data in the memory ranges and then validates the operation lists.
 */
using AlgoApi;
using AlgoFoundation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;

namespace Mx25X35F.AlgoMx25Ux356
{
    /// <summary>
    /// Driver for the MX25U64356ZNI02 (1.8 V, 64 Mbit): two 4 KB OTP regions, SPB sector
    /// protection.
    /// </summary>
    public class AlgoMx25Ux356 : Mx25X35F.AlgoMx25X72F.AlgoMx25X72F
    {
        /// <summary>
        /// In this class it is read only in the constructor, after being set to false there, to
        /// choose which lock register text the footnotes show. Setting it later does not rebuild
        /// the footnotes.
        /// </summary>
        public bool PasswordProtectionModeEnabled;

        #region Constructor
        public AlgoMx25Ux356()
        {
            Name = "Macronix Support";
            DriverFeature = "Standard Support";
            ReleaseStatus = AlbeRo.Viper.DriverInterface.Driver.DriverReleaseStatus.Stable;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            Keywords = "Serial Flash Memory";
            DeviceId = 0xD617;
            MemorySize = "64-Mbit";

            Manufacturer = ManufacturerList.Macronix;
            DeviceMenuName = "MX25U64356ZNI02";
            PartNamesString = "MX25U64356ZNI02";
            DevicePackage = "WSON8";
            AdapterListString = "120117";

            ChipId = new byte[] { 0xC2, 0x25, 0x37 };
            // PageSize times NumUserPages gives the flash size: 256 × 32768 = 8,388,608 bytes,
            // which is the 64 Mbit in MemorySize. The SPB count below is derived from this
            // product.
            PageSize = 256;
            NumUserPages = 32768;
            IoVoltage = VoltageLevel.LEVEL_1_8V;

            // These three flags must be set before the footnote text below, which reads them only
            // once. SrwpBitEnabled and FactoryEnabledQeBit are read again in Init for the register
            // masks and written values.
            PasswordProtectionModeEnabled = false;
            FactoryEnabledQeBit = false;
            SrwpBitEnabled = true;
            PinResourceFilter = new String[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };

            // DriverId is derived from the four identity values set above, so it must stay after
            // them. Changing any of them later leaves this id stale.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency.CLOCK_66_MHZ;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            FootNotes = "Register definition:" + "\n" +
                        "Status Register : B7 - B0" + "\n" +
                        "  Bit        Name                              Settings:";

            // With SrwpBitEnabled true, as set above, the bit 7 line is shown. Init uses the same
            // flag to include bit 7 in the status register mask.
            if (SrwpBitEnabled)
            {
                FootNotes += "\n" +
                    "   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled";
            }

            // Each branch adds one bit 6 line. With the false value set above, the changeable form
            // is shown.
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

            FootNotes += "\n" +
                "  5-2        Block Protection Bits[3:0]        See Protected Area table" + "\n" +
                "" + "\n" +
                "Configuration Register : B7 - B0" + "\n" +
                "  Bit        Name                              Settings:" + "\n" +
                "   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)" + "\n" +
                "" + "\n" +
                "Security Register : B7 - B0" + "\n" +
                "  Bit        Name                              Settings:" + "\n" +
                "   7         Write Protection Select           0: Block(Default) 1: Sector (OTP) \n" +
                "   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)" + "\n" +
                "   0         Factory OTP Lock                  0: Unlocked 1: Locked (factory)";

            // With password mode off, only the SPB lock-down line of the lock register is listed.
            // The password branch also adds the PPM lock bit and the 64-bit password register.
            if (PasswordProtectionModeEnabled)
            {
                FootNotes += "\n" +
                    "" + "\n" +
                    "Lock Register : B15 - B0" + "\n" +
                    "  Bit        Name                              Settings:" + "\n" +
                    "   6         Solid Protection Bits Lock Down   1: SPBLKDN Not Enable(Default) 0: SPBLKDN Enable (OTP) (Becomes volatile if PPM is Enabled)" + "\n" +
                    "   2         Password Protection Mode Lock     1: PPM Not Enable(Default) 0: PPM Enable (OTP)" + "\n" +
                    "" + "\n" +
                    "Password Register : B63 - B0" + "\n" +
                    "  Bit        Name                              Settings:" + "\n" +
                    " 63-0        Hidden Password                   64 bit Password (OTP)";
            }
            else
            {
                FootNotes += "\n" +
                    "" + "\n" +
                    "Lock Register : B15 - B0" + "\n" +
                    "  Bit        Name                              Settings:" + "\n" +
                    "   6         Solid Protection Bits Lock Down   1: SPBLKDN Not Enable(Default) 0: SPBLKDN Enable (OTP)";
            }

            // The SPB count comes from the total byte size of 8,388,608 and is printed together
            // with its highest index, count minus one. This keeps the help text in step with what
            // SpbRegistersCount returns for this size.
            var spbCount = AlgoMx25X35FSecuritySettings.SpbRegistersCount(PageSize * NumUserPages);
            FootNotes += "\n" +
                "" + "\n" +
                "WPSEL:" + "\n" +
                "    When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.\n" +
                "    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1." + "\n" +
                "    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value." + "\n" +
                "" + "\n" +
                "Sector Protection Mode:" + "\n" +
                "    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.\n" +
                "    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification." + "\n" +
                "    This device has " + spbCount + " SPB registers, indexed 0 - " + (spbCount - 1) + "\n" +
                "" + "\n" +
                "    To set a single SPB register, enter its index\n" +
                "    Example: To set SPB at index 13, enter 13" + "\n" +
                "" + "\n" +
                "    To set a range of SPB registers, separate the low and high register indexes with a hyphen\n" +
                "    Example: To set SPBs at indexes 3 - 17, enter 3-17" + "\n" +
                "" + "\n" +
                "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\n" +
                "    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47" + "\n" +
                "" + "\n" +
                "Additional Notes: " + "\n" +
                "    4k Customer OTP Area:" + "\n" +
                "        - May be locked by the customer (Lock-Down secured OTP bit in the security register)" + "\n" +
                "    4k Factory OTP Area:" + "\n" +
                "        - May only be locked by the factory" + "\n" +
                "        - May contain unique identifiers placed by the factory";

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }
        #endregion

        #region Initialization
        public override void Init()
        {
            // The adapter and part-name lists are parsed from strings set in the constructor, so
            // those strings must hold their final values before Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04. The result is the
            // single API instance handed to every region and operation below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // These three command descriptions are shared. Both fast reads go to the flash region,
            // while the OTP regions receive only the dual read and the quad program.
            var fastReadDual = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            var fastReadQuad = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            var pageProgramQuad = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 4, 4, 3, 0, 0, 5, 6, 0xFC, 0x0, 0xFF);

            // All settings are gathered into one object before any region or operation is made,
            // because each of them is given Parameters, which is assigned from this object below.
            var algoSpiSettings = new AlgoCaltatraMx25.AlgoMx25AlgorithmSettings(this);

            algoSpiSettings.DutId = this.DutId;
            algoSpiSettings.PageSize = this.PageSize;
            algoSpiSettings.OtpPageSize = 256;
            algoSpiSettings.NumUserPages = this.NumUserPages;
            algoSpiSettings.ClockSpeed = this.ClockSpeed;
            algoSpiSettings.DataWidth = this.DataWidth;
            algoSpiSettings.DataMode = this.DataMode;
            algoSpiSettings.IoVoltage = this.IoVoltage;
            algoSpiSettings.InitTimeoutMs = this.InitTimeoutMs;
            algoSpiSettings.BusyTimeoutMs = this.BusyTimeoutMs;
            algoSpiSettings.EraseTimeoutMs = this.EraseTimeoutMs;
            algoSpiSettings.ChipId = this.ChipId;
            algoSpiSettings.BlankState = this.BlankState;
            // The masks follow the register tables in the footnotes. 0xFC keeps status bits 7 to
            // 2, and 0x7C drops bit 7 when SrwpBitEnabled is false. 0x08 is configuration bit 3
            // (TB), and 0x83 is security bits 7, 1 and 0.
            algoSpiSettings.StatusRegisterMask = SrwpBitEnabled ? (byte)0xFC : (byte)0x7C;
            algoSpiSettings.ConfigurationRegisterMask = 0x08;
            algoSpiSettings.SecurityRegisterMask = 0x83;

            // Parameters must be assigned here, before the region and operation constructors below
            // read it.
            Parameters = algoSpiSettings;

            var attrs = new Dictionary<string, string>();

            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32(
                "Flash",
                NumUserPages,
                attrs,
                FpgaApiV04,
                Parameters,
                fastReadDual,
                fastReadQuad,
                pageProgramQuad);
            MemoryRegions.Add(FlashCrc32);

            var otpAttrs = new Dictionary<string, string>();

            // Both OTP regions are built with the same arguments and share the one otpAttrs
            // dictionary instance. Apart from the name, only the named otpBase of 0x2 on the
            // factory area sets them apart.
            Otp = new AlgoCaltatraMx25.AlgoMx25Otp(
                "4k Customer OTP Area",
                2,
                otpAttrs,
                FpgaApiV04,
                Parameters,
                fastReadDual,
                pageProgramQuad);
            MemoryRegions.Add(Otp);

            FactoryOtp = new AlgoCaltatraMx25.AlgoMx25Otp(
                "4k Factory OTP Area",
                2,
                otpAttrs,
                FpgaApiV04,
                Parameters,
                fastReadDual,
                pageProgramQuad,
                otpBase: 0x2);
            MemoryRegions.Add(FactoryOtp);

            PowerUp = new AlgoDioBase.StdOperations.PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new AlgoDioBase.StdOperations.PowerDownOperation(FpgaApiV04, Parameters);
            // The positions of these four Adds matter. ConstructOperationQueue takes index 0 (ID
            // check) for every flow, and indexes 1 to 3 (OTP protection check, SPB clear, status
            // and config clear) only when programming. Inserting or reordering entries changes
            // which steps run.
            PreRegionOperations.Add(new AlgoDioBase.StdOperations.IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoCaltatraMx25.AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25X35FClearSpb(FpgaApiV04, Parameters, false, false, false));
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0));
            // The post step writes 0x40 (bit 6, Quad Enable in the footnotes) only when
            // FactoryEnabledQeBit is true. With the false value set in the constructor it writes
            // 0, while the pre step above always passes 0x40.
            PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, (byte)(FactoryEnabledQeBit ? 0x40 : 0x0), 0));
            PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(FpgaApiV04, Parameters));
            // LockRegisterEnabled is not set in this class. Its value at the moment Init runs
            // decides whether the lock register step is added.
            if (LockRegisterEnabled)
            {
                PostRegionOperations.Add(new AlgoMx25X35FLockRegister(FpgaApiV04, Parameters));
            }
            EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);
        }
        #endregion

        #region Device Info
        public override string CollectDeviceInfo()
        {
            // Both command objects are empty, so the result is always
            // {"Version":1,"MosiCommandsAndInfo":{},"MisoCommandsAndInfo":{}}.
            var mosiCommandsAndInfo = new { };
            var misoCommandsAndInfo = new { };
            var deviceInfo = new { Version = 1, MosiCommandsAndInfo = mosiCommandsAndInfo, MisoCommandsAndInfo = misoCommandsAndInfo };
            return Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo);
        }
        #endregion

        #region Operations
        /// <summary>
        /// Builds the queue of steps in the order they run. It depends on Init, because Parameters
        /// receives the job mode here and PreRegionOperations is read by fixed index. For example,
        /// a Unit flow with Program and BlankCheckErase queues the ID check, the three pre steps,
        /// erase, the check after it, Program, Verify and then the post steps.
        /// </summary>
        public override Queue<AlbeRo.Viper.DriverInterface.Driver.DriverOperation> ConstructOperationQueue(AlbeRo.Viper.DriverInterface.Driver.ExecutionFlowType type, int[] enabledRegions)
        {
            var operations = new Queue<AlbeRo.Viper.DriverInterface.Driver.DriverOperation>();
            // JobProcessEnum is read once and compared as an int against the JobProcess values
            // below.
            int jobProcessEnum = Convert.ToInt32(JobProcessEnum);


            // The ID check at index 0 leads every queue, whatever the flow type. A type that is
            // neither Unit nor Software gets only this step and the post-region steps.
            operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[0]));

            if (type == AlbeRo.Viper.DriverInterface.Driver.ExecutionFlowType.Unit)
            {
                // Any job value other than Program sets Verify here, including values the switch
                // below ignores. JobOperation is set on Parameters, which the operations were
                // given in Init, before any step runs.
                Parameters.JobOperation =  jobProcessEnum == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // The OTP protection check, SPB clear and status/config clear run only when
                    // programming, and they come before any erase in this queue.
                    operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[1]));
                    operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[2]));
                    operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, PreRegionOperations[3]));
                }


                // Erase is queued for BCE values 1, 3 and 4, the check after it for 2, 3 and 4,
                // and the blank check before it only for 4. Value 0 queues neither step, and any other value falls
                // through the same way.
                int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);

                if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                {
                    // The blank check before erase and the check after it carry enabledRegions,
                    // while the erase itself is given no region list.
                    operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.BlankCheck, null, enabledRegions));
                }
                if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.Erase)
                {
                    operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Erase, EraseOperation));
                }
                if (jobBceProcessEnum == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcessEnum == (int)JobBceProcess.BlankCheckErase || jobBceProcessEnum == (int)JobBceProcess.BlankCheck)
                {
                    operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.EraseVerify, null, enabledRegions));
                }

                // Program and Verify need at least one region. With null or empty regions the first
                // flow still runs the ID check, any erase or blank check, and the post-region
                // steps.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    switch (jobProcessEnum)
                    {
                        // Job 0 writes and then verifies the enabled regions.
                        case (int)JobProcess.Program:
                            operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Program, null, enabledRegions));
                            operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Verify, null, enabledRegions));
                            break;
                        // Job 1 runs Verify only. Any other job value queues neither Program nor
                        // Verify.
                        case (int)JobProcess.Verify:
                            operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == AlbeRo.Viper.DriverInterface.Driver.ExecutionFlowType.Software)
            {
                // The second flow records Read as its job, yet it queues a Verify step over the
                // regions.
                Parameters.JobOperation = JobOperation.Read;
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    // The second flow with no region would have nothing to verify, so it
                    // fails outright instead of returning a queue with only the ID check and
                    // post-region steps.
                    throw new ViperExceptions.ViperException(ErrorCodes.BadArguments, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            
            // Post-region steps run after every flow type, including the second flow and a first
            // flow with no regions. They set the final status, config, security and lock registers
            // once the data steps are done.
            foreach (var postRegionOperation in PostRegionOperations)
            {
                // Post-region steps are also queued with the Pre operation type. Only their place
                // at the end of the queue marks them as post steps, and they keep the order in
                // which Init added them.
                operations.Enqueue(new AlbeRo.Viper.DriverInterface.Driver.DriverOperation(AlbeRo.Viper.DriverInterface.Driver.DriverOperationType.Pre, postRegionOperation));
            }

            return operations;
        }
        #endregion

        #region Validation
        public override bool Validate(ref Collection<AlbeRo.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            // CheckForOtpData runs first on MemoryRanges. The return value comes only from
            // ValidateOperations, which receives both sets of pre and post lists, including the
            // second sets that Init in this class does not fill.
            CheckForOtpData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
        #endregion
    }
}
