/*
 * Defines a driver for a 2-Gbit serial flash device in a 1.8 V BGA24 package, built on
 * AlgoMx25X72F. The constructor fills in the device identity, geometry, timing and register
 * footnotes. Init must run next, because it builds the shared AlgoMx25AlgorithmSettings object,
 * one flash region, two OTP regions and the ordered pre- and post-region operation lists.
 * ConstructOperationQueue then takes operations from those lists by position and adds blank-check,
 * erase, program and verify steps based on the flow type and the job enums. It also writes
 * JobOperation into the settings object that every operation holds. Validate checks the memory
 * ranges for OTP data and then passes the operation lists to ValidateOperations.
 */
namespace Mx25X35F.AlgoMx66UW
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using AlgoApi;

    using AlgoDioBase;
    using AlgoDioBase.StdOperations;

    using AlgoFoundation;

    using AlgoCaltatraMx25;

    using AlbeRo.Viper.DriverInterface.Driver;

    using Mx25X35F.AlgoMx25X72F;

    using Newtonsoft.Json;

    using ViperExceptions;

    /// <summary>
    /// MX66UW2G345G flash algorithm entity.
    /// </summary>
    public class AlgoMx66UW : AlgoMx25X72F
    {
        /// <summary>
        /// Indicates whether the Password Protection Mode has been enabled.
        /// </summary>
        public bool PasswordProtectionModeEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoMx66UW"/> class.
        /// </summary>
        public AlgoMx66UW()
            : base()
        {
            this.Name = "Macronix Support";
            this.DriverFeature = "Standard Support";
            this.ReleaseStatus = AlbeRo.Viper.DriverInterface.Driver.DriverReleaseStatus.Release;
            this.AlgoTypeVersion = 1;
            this.Version = 1;
            this.AlgoFlavor = 0;
            this.Keywords = "Serial Flash Memory";
            this.DeviceId = 0xC2DD;
            this.MemorySize = "2-Gbit";
            this.Manufacturer = ManufacturerList.Macronix;
            this.DeviceMenuName = "MX66UW2G345GXR-I/R00";
            this.PartNamesString = "MX66UW2G345GXRI00 - Industrial,MX66UW2G345GXRR00 - Automotive";
            this.DevicePackage = "BGA24";
            this.AdapterListString = "110122";
            this.ChipId = new byte[] { 0xC2, 0x84, 0x3C }; // Manufacturer ID/Memory Type/Memory Density
            this.PageSize = 256;
            this.NumUserPages = 1048576L;
            this.IoVoltage = VoltageLevel.V1_8;
            // The value set here is read once, in Init, where it fills all three boolean arguments
            // of the SPB-clear operation, so those three arguments always match.
            this.PasswordProtectionModeEnabled = true;
            this.FactoryEnabledQeBit = false;
            this.SrwpBitEnabled = true;
            this.PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX13", "EX14", "EX15", "EX16", "EX17&SKIP", "EX18&SKIP" };
            // This must stay after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // because the id is computed from whatever those fields hold when this line runs.
            this.DriverId = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

            // set algorithm runtime options
            this.ClockSpeed = ClockFrequency.F133_3MHz;
            this.InitTimeoutMs = 3000;
            this.BusyTimeoutMs = 500;

            // This plain assignment starts the footnote text and every block below appends with
            // +=, so it must stay first or the earlier blocks would be overwritten.
            this.FootNotes = "Register definition:\n" +
                             "Status Register : B7 - B0\n" +
                             "  Bit        Name                              Settings:";
            this.FootNotes += "\n" +
                              "  5-2        Block Protection Bits[3:0]        See Protected Area table\n" +
                              "\nConfiguration Register : B7 - B0\n" +
                              "  Bit        Name                              Settings:\n" +
                              "   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)\n";

            // The bit positions listed in these register blocks are the same bits the register
            // masks in Init select, for example bits 3, 1 and 0 here against
            // ConfigurationRegister2Mask 0x0B.
            this.FootNotes += "\n" +
                              "Configuration Register 2 at address 0x40000000: B7 - B0\n" +
                              "  Bit\t\t Name\t\t\t\t\t\t\t    Settings:\n" +
                              "   3\t\t CRCEN# (Enable Parity Checking)    0: Enable (OTP), 1: Disable (Default)\n" +
                              "   1\t\t DOPI#\t\t\t\t\t    \t    0: Enable (OTP), 1: Disable (Default)\n" +
                              "   0\t\t SOPI#\t\t\t\t\t    \t    0: Enable (OTP), 1: Disable (Default)\n\n" +
                              "\tDOPI# and SOPI# control the default peripheral interface mode of the device on power up.\n" +
                              "\tWhen both are set to '1' then the default mode is SPI. When DOPI# is set to '0' and SOPI# \n" +
                              "\tis set to '1' then the default mode is DTR OPI. When DOPI# is set to '1' and SPOI# is set \n" +
                              "\tto '0' then the default mode is STR OPI. Both set to '0' is an invalid value and is blocked.\n";

            this.FootNotes += "\n" +
                              "Fast Boot Register : B31 - B0\n" +
                              "  Bit        Name                              Settings:\n" +
                              " 31-4        FastBoot Start Address            Boundary address for start of boot code access\n" +
                              "  2-1        FastBoot Start Delay              See FastBoot Delay table\n" +
                              "   0         FastBoot Enable                   0: FastBoot Enable 1: FastBoot Not Enable(Default)\n";

            this.FootNotes += "\n" +
                              "Security Register : B7 - B0\n" +
                              "  Bit        Name                              Settings:\n" +
                              "   7         Write Protection Select           0: Block(Default) 1: Sector (OTP) \n" +
                              "   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)\n";

            this.FootNotes += "\n" +
                              "Lock Register : B15 - B0\n" +
                              "  Bit        Name                              Settings:\n" +
                              "   6         Solid Protection Bits Lock Down   1: SPBLKDN Not Enable(Default) 0: SPBLKDN Enable (OTP) (Becomes volatile if PPM is Enabled)\n" +
                              "   2         Password Protection Mode Lock     1: PPM Not Enable(Default) 0: PPM Enable (OTP)\n";

            this.FootNotes += "\n" +
                              "Password Register : B63 - B0\n" +
                              "  Bit        Name                              Settings:\n" +
                              " 63-0        Hidden Password                   64 bit Password (OTP)";

            // The count is derived from the total byte size: 256 bytes per page times 1,048,576
            // pages is 268,435,456 bytes, which matches the 2-Gbit MemorySize. It must follow the
            // PageSize and NumUserPages assignments.
            var numSpbRegisters = AlgoMx25X35FSecuritySettings.SpbRegistersCount(this.PageSize * this.NumUserPages);
            this.FootNotes += "\n\nSector Protection Mode:" +
                              "\n    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory." +
                              "\n    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.";

            // The index range shown is zero-based, so the highest valid index the user can enter
            // is one less than the count.
            this.FootNotes += "\n    This device has " + numSpbRegisters + " SPB registers, indexed 0 - " + (numSpbRegisters - 1);
            this.FootNotes += "\n" +
                              "\n    To set a single SPB register, enter its index" +
                              "\n    Example: To set SPB at index 13, enter 13" +
                              "\n" +
                              "\n    To set a range of SPB registers, separate the low and high register indexes with a hyphen" +
                              "\n    Example: To set SPBs at indexes 3 - 17, enter 3-17" +
                              "\n" +
                              "\n    To specify multiple indexes or ranges, separate the indexes or ranges with a comma" +
                              "\n    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";
            this.FootNotes += "\n" + "\nAdditional Notes: ";
            this.FootNotes += "\n    4k Customer OTP Area:\n" +
                              "        - May be locked by the customer (Lock-Down secured OTP bit in the security register)\n" +
                              "    4k Factory OTP Area:\n" +
                              "        - May only be locked by the factory\n" +
                              "        - May contain unique identifiers placed by the factory";
            this.AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Initializes algorithm settings using provided parameter values.
        /// </summary>
        public override void Init()
        {
            // The adapter and part-name lists are parsed from the comma-separated strings set in
            // the constructor, so those strings must be assigned before Init runs.
            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // The as cast gives null when FpgaApi is not an AlgoFpgaApiv04, and that null is then
            // passed to every region and operation built below.
            this.FpgaApiV04 = this.FpgaApi as AlgoFpgaApiv04;

            // The same read command serves the flash and both OTP regions below.
            var octalRead = new SQspiCommandParameters("Octal Read", 0x7C, 1, 1, 8, 4, 0, 20);
            var pageProgram = new SQspiCommandParameters("Page Programming", 0x12, 1, 1, 1, 4, 0, 0, 5, 6, 60, 0, 0xFF);

            // Each mask keeps only the register bits described in the footnotes. 0x3C selects
            // status bits 5-2, 0x08 selects configuration bit 3, 0x82 selects security bits 7 and
            // 1, and 0x44 selects lock bits 6 and 2. Every region and operation below gets this
            // same object, so JobOperation written later reaches all of them.
            this.Parameters = new AlgoMx25AlgorithmSettings(this)
            {
                DutId = this.DutId,
                PageSize = this.PageSize,
                OtpPageSize = 256,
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
                StatusRegisterMask = 0x3C,
                ConfigurationRegisterMask = 0x08,
                ConfigurationRegister2Mask = 0x0B,
                SecurityRegisterMask = 0x82,
                FastBootRegisterMask = new byte[] { 0xFF, 0xFF, 0xFF, 0xF7 },
                LockRegisterMask = 0x44,
            };
            // The flash region gets an empty property dictionary of its own.
            var userRegionProperties = new Dictionary<string, string>();

            // The octal read is passed twice, once for each of the two read command slots.
            this.FlashCrc32 = new FlashOperationCrc32("Flash", this.NumUserPages, userRegionProperties, this.FpgaApiV04, this.Parameters, octalRead, octalRead, pageProgram);
            this.MemoryRegions.Add(this.FlashCrc32);

            // Both OTP regions receive this same dictionary instance, so an entry added through
            // one region is visible to the other.
            var otpProperties = new Dictionary<string, string>();
            this.Otp = new AlgoMx25Otp("4k Customer OTP Area", 2, otpProperties, this.FpgaApiV04, this.Parameters, octalRead, pageProgram, 0);
            this.MemoryRegions.Add(this.Otp);

            // This region differs from the customer OTP region only in its name and its final
            // argument.
            this.FactoryOtp = new AlgoMx25Otp("4k Factory OTP Area", 2, otpProperties, this.FpgaApiV04, this.Parameters, octalRead, pageProgram, 2);
            this.MemoryRegions.Add(this.FactoryOtp);

            this.PowerUp = new PowerUpOperation(this.FpgaApiV04, this.Parameters);
            this.PowerDown = new PowerDownOperation(this.FpgaApiV04, this.Parameters);

            // The order of these Add calls fixes the list positions that ConstructOperationQueue
            // reads. Index 0 is the dummy read, 1 the ID check, 2 the OTP-protection check, 3 the
            // SPB clear and 4 the status/config clear. Reordering them changes which operation
            // runs at each step. Init appends without clearing, so a second call would add further
            // copies after these five.
            this.PreRegionOperations.Add(new AlgoMx25X35FDummyRead(this.FpgaApiV04));
            this.PreRegionOperations.Add(new AlgoMx66UWIdCheckResetMode(this.FpgaApiV04, this.Parameters));
            this.PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(this.FpgaApiV04, this.Parameters));
            this.PreRegionOperations.Add(
                new AlgoMx25X35FClearSpb(
                    this.FpgaApiV04,
                    this.Parameters,
                    this.PasswordProtectionModeEnabled,
                    this.PasswordProtectionModeEnabled,
                    this.PasswordProtectionModeEnabled));
            // This is index 4, the last of the three pre-operations that only the Program branch
            // enqueues.
            this.PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(this.FpgaApiV04, this.Parameters, 0, 0));

            // Post-operations run in the order they are added here, because
            // ConstructOperationQueue enqueues the whole list in sequence.
            this.PostRegionOperations.Add(new AlgoMx66UWStatusAndConfigs(this.FpgaApiV04, this.Parameters));
            this.PostRegionOperations.Add(new AlgoMx25X35FFastBootRegister(this.FpgaApiV04, this.Parameters));
            this.PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(this.FpgaApiV04, this.Parameters));
            this.PostRegionOperations.Add(new AlgoMx25X35FPasswordRegister(this.FpgaApiV04, this.Parameters, true));
            this.PostRegionOperations.Add(new AlgoMx25X35FPpmLockRegisterSpblkdn(this.FpgaApiV04, this.Parameters));

            // This is the operation enqueued for the Erase step. Blank-check and verify steps
            // carry no operation object, only the enabled region indexes.
            this.EraseOperation = new AlgoMx25X35FErase(this.FpgaApiV04, this.Parameters);
        }

        /// <summary>
        /// Returns family specific device information.
        /// </summary>
        /// <returns>Returns family specific device information.</returns>
        public override string CollectDeviceInfo()
        {
            // Both values are empty anonymous objects, so the result is always
            // {"Version":1,"SecuritySettings":{},"FastBootRegister":{}}.
            var securitySettings = new { };
            var fastBootRegister = new { };

            return JsonConvert.SerializeObject(new { Version = 1, SecuritySettings = securitySettings, FastBootRegister = fastBootRegister });
        }

        /// <summary>
        /// Constructs an Operation Queue based on a ExecutionFlowType.
        /// </summary>
        /// <param name="type">Enum describing the ExecutionFlowType.</param>
        /// <param name="enabledRegions">Array of region indexes.</param>
        /// <returns>A queue of operations.</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Example: for a Unit flow with a Program job, BlankCheckErase and regions [0], the
            // queue is pre 0 to 4, then Erase, EraseVerify, Program and Verify, then the five
            // post-operations.
            var operationQueue = new Queue<DriverOperation>();
            // JobProcessEnum is read once here. Unit flows pick their branches from it, and
            // JobBceProcessEnum separately selects the blank-check and erase steps.
            var jobOp = Convert.ToInt32(this.JobProcessEnum);

            // Pre-Operations
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[0]));
            // The dummy read and the ID check come first in every flow type, including Software
            // flows and any type that is neither Unit nor Software.
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[1]));

            if (type == ExecutionFlowType.Unit)
            {
                // Program jobs run the Program path and every other job runs the Verify path. Only
                // the Program path enqueues the OTP-protection check, SPB clear and status/config
                // clear, so those three pre-operations never run for verify jobs.
                this.Parameters.JobOperation = jobOp == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;
                if (this.Parameters.JobOperation == JobOperation.Program)
                {
                    // Indexes 2 to 4 depend on the Add order in Init. Init must have run, or
                    // PreRegionOperations has no entries at these positions.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[2]));
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[3]));
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, this.PreRegionOperations[4]));
                }

                // Each BCE value selects a fixed sequence. BlankCheckEraseBlankCheck gives
                // BlankCheck, Erase and EraseVerify. BlankCheckErase gives Erase and EraseVerify.
                // Erase gives Erase alone. BlankCheck gives only EraseVerify. Any other value adds
                // no step.
                var jobBceOpInt = Convert.ToInt32(this.JobBceProcessEnum);

                // Blank Check
                if (jobBceOpInt == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                {
                    // The erase steps are added even when enabledRegions is null or empty, because
                    // only the program and verify steps below check the region array.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // Erase
                if (jobBceOpInt == (int)JobBceProcess.BlankCheckEraseBlankCheck ||
                    jobBceOpInt == (int)JobBceProcess.BlankCheckErase ||
                    jobBceOpInt == (int)JobBceProcess.Erase)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, this.EraseOperation));
                }

                // Blank Check(post erase)
                if (jobBceOpInt == (int)JobBceProcess.BlankCheckEraseBlankCheck ||
                    jobBceOpInt == (int)JobBceProcess.BlankCheckErase ||
                    jobBceOpInt == (int)JobBceProcess.BlankCheck)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));
                }

                // When no region is enabled on a Unit flow, the region program and verify
                // steps are skipped silently. The Software flow throws instead.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // The switch uses the raw jobOp value rather than JobOperation. A job that is
                    // neither Program nor Verify is recorded as Verify above but still adds no
                    // region step here.
                    switch (jobOp)
                    {
                        // A program job programs the enabled regions and then verifies them.
                        case (int)JobProcess.Program:
                            {
                                // Program
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));

                                // Verify
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));

                                break;
                            }

                        case (int)JobProcess.Verify:
                            {
                                // Verify
                                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));

                                break;
                            }
                        // Other job values leave the queue with only the pre-operations, any erase
                        // steps and the post-operations.
                        default:
                            {
                                break;
                            }
                    }
                }
            }
            else if (type == ExecutionFlowType.Software)
            {
                // Software flows set JobOperation to Read so that it does not carry over from an
                // earlier Unit flow.
                this.Parameters.JobOperation = JobOperation.Read;
                // Only a verify step is queued here; no erase or program step is ever added for
                // Software flows.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    // The exception propagates to the caller and no queue is returned.
                    // JobOperation has already been set to Read at this point.
                    throw new ViperException(ErrorCodes.InternalException, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post-Operations
            foreach (var operation in this.PostRegionOperations)
            {
                // Each post-operation is wrapped with the Pre operation type, the same type used
                // for the pre-operations, and is added after all region steps.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, operation));
            }

            return operationQueue;
        }

        /// <summary>
        /// Checks whether the driver can begin its operations (Program, Erase, Verify).
        /// </summary>
        /// <param name="errors">Detailed error message.</param>
        /// <returns>
        /// <para>False - Indicates a failed = {Program, Erase, Verify, Read}.</para>
        /// </returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The OTP data check runs before validation for every call, whether or not the OTP
            // regions are enabled.
            this.CheckForOtpData(this.MemoryRanges);

            // The result is exactly what ValidateOperations returns for the pre-region and
            // post-region lists and their second sets.
            return this.ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
        }
    }
}
