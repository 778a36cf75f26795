/*
 * Configures a driver for one Macronix serial flash part on top of the AlgoMx25X35F base and
 * builds the operation queues that a job runs. The constructor sets the identity, geometry and
 * feature flags, then builds the footnote text from those flags. Init turns the same values into
 * one shared settings object and creates the memory regions and the pre-region and post-region
 * operations, all sharing that object and the FPGA API. ConstructOperationQueue picks pre-region
 * operations by list index, so Init must have run first. It then adds erase, blank-check, program
 * and verify steps according to the job and BCE selectors, and ends with every post-region
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlgoDioBase;
using AlgoDioBase.StdOperations;

namespace Mx25X35F.AlgoMx25X45G
{
    /// <summary>
    /// Driver for the MX25L25673GZ4I-08G serial flash device.
    /// </summary>
    public class AlgoMx25X45G : AlgoMx25X35F
    {
        /// <summary>
        /// Values of JobBceProcessEnum after integer conversion. 1 queues only Erase, 2 only the
        /// EraseVerify check, 3 Erase then EraseVerify, and 4 BlankCheck, Erase, then EraseVerify.
        /// Any other value queues none of these steps.
        /// </summary>
        private const int BceEraseOnly = 1;
        private const int BceBlankCheckOnly = 2;
        private const int BceEraseBlankCheck = 3;
        private const int BceBlankCheckEraseBlankCheck = 4;

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoMx25X45G() : base()
        {
            Name = "Macronix Support";
            DriverFeature = "Standard Support";
            ReleaseStatus = DriverReleaseStatus.PUB;
            AlgoTypeVersion = 1;
            Version = 2;

            AlgoFlavor = 0;
            Keywords = "Serial Flash Memory";

            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor all feed CalculateDriverId below,
            // so changing any of them changes DriverId.
            DeviceId = 0x5444;
            MemorySize = "256-Mbit";
            Manufacturer = ManufacturerList.Macronix;

            DeviceMenuName = "MX25L25673GZ4I-08G";
            PartNamesString = "MX25L25673GZ4I-08G";

            DevicePackage = "WSON8";

            AdapterListString = "120104,320104";

            ChipId = new byte[] { 0xC2, 0x20, 0x19 };

            PageSize = 256;
            // 131072 pages of 256 bytes give 33,554,432 bytes, which is 256 Mbit and matches
            // MemorySize. This total also selects the large-chip commands in Init and sets the SPB
            // register count in the footnotes.
            NumUserPages = 131072;

            // This is the part where we configure the new device.
            // Each of the characteristics of the device may be unique.
            // In this case, we are going to turn off features.
            // Setting the feature flag to false turns off the feature.
            FactoryEnabledQeBit = true;
            // These flags are read later in the constructor to build the footnotes and
            // DriverFeature. Init also reads them for the status-register mask, the settings
            // object and the final status value, so they must be set before either of those runs.
            SrwpBitEnabled = false;
            Wren2CommandEnabled = true;

            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };

            // Must stay after the four values it combines have been assigned above.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency.Clock_12_50;
            IoVoltage = VoltageLevel.PS_3_3_V;

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            #region Build Footnotes section
            // Built only after the feature flags are set, because the bit 7, bit 6 and
            // factory-mode lines depend on them.
            FootNotes = "Register definitions: " + "\r\n" +
                        "Status Register 1: B7 - B0" + "\r\n" +
                        "  Bit        Name                              Settings:";
            if (SrwpBitEnabled)
            {
                FootNotes += "\r\n" +
                        "   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled";
            }

            // With FactoryEnabledQeBit true, bit 6 is described as fixed at 1. This matches the
            // 0x40 value that Init passes to the final status and config operation.
            if (FactoryEnabledQeBit)
            {
                FootNotes += "\r\n" +
                        "   6         Quad Enable                       1: Enabled (default) (cannot be changed)";
            }
            else
            {
                FootNotes += "\r\n" +
                        "   6         Quad Enable                       0: Disabled, 1: Enabled";
            }

            FootNotes += "\r\n" +
                        "  5-2        Block Protection Bits[3:0]        See Protected Area table" + "\n" +
                        "\n" + "Configuration Register: B7 - B0" + "\n" +
                        "  Bit        Name                              Settings:" + "\n" +
                        "   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP) " + "\n" +
                        "\n" + "Security Register: B7 - B0" + "\n" +
                        "  Bit        Name                              Settings:" + "\n" +
                        "   7         Write Protection Select           0: Block(Default) 1: Sector (OTP) " + "\n" +
                        "   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)" + "\n" +
                        "\n" + "Lock Register: B15 - B0" + "\n" +
                        "  Bit        Name                              Settings:" + "\n" +
                        "   6         Solid Protection Bit Lock Down    1: SPB unlocked (Default) 0: SPB Locked (OTP)";

            // Overrides the DriverFeature value set at the top of the constructor. With
            // Wren2CommandEnabled true here, the result is "Factory Mode Support".
            if (Wren2CommandEnabled)
            {
                DriverFeature = "Factory Mode Support";
                FootNotes += "\r\n" +
                        "\n" + "This Version does support Factory Mode - Enhanced performance on programming and erase.";
            }
            else
            {
                DriverFeature = "Standard Support";
            }
            // The count comes from the total byte size, 256 × 131072 = 33,554,432. The text below
            // prints it with indexes running from 0 to count minus 1.
            long numSpbRegisters = AlgoMx25X35FSecuritySettings.SpbRegistersCount(PageSize * NumUserPages);
            FootNotes += "\n" + "\nWPSEL:";
            FootNotes += "\n" + "    When WPSEL is Enabled, The Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.";
            FootNotes += "\n" + "    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1.";
            FootNotes += "\n" + "    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value.";
            FootNotes += "\n\nSector Protection Mode:";
            FootNotes += "\n" + "    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.";
            FootNotes += "\n" + "    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.";
            FootNotes += "\n" + "    This device has " + numSpbRegisters + " SPB registers, indexed 0 - " + (numSpbRegisters - 1);
            FootNotes += "\n" + "\n" + "    To set a single SPB register, enter its index";
            FootNotes += "\n" + "    Example: To set SPB at index 13, enter 13";
            FootNotes += "\n" + "\n" + "    To set a range of SPB registers, separate the low and high register indexes with a hyphen";
            FootNotes += "\n" + "    Example: To set SPBs at indexes 3 - 17, enter 3-17";
            FootNotes += "\n" + "\n" + "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma";
            FootNotes += "\n" + "    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            FootNotes += "\n" + "\nAdditional Notes: \n" +
                        "1. The first 128 bits of the OTP Area may have been programmed with a unique identification number by the factory.\n" +
                        "   If the device has been programmed with a unique identification number, programming of the first 128 bits of the OTP area must be avoided";
            #endregion
            
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <inheritdoc/>
        public override void Init()
        {
            // Adapter and part-name lists are parsed here from the strings the constructor set, so
            // those strings must be set before Init is called.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // FpgaApi must be an AlgoFpgaApiv04. Otherwise the as-cast leaves FpgaApiV04 null, and
            // that null is handed to every region and operation built below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // check for large chips
            SQspiCommandParameters fastReadDual = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 0x03, 0, 8);
            SQspiCommandParameters fastReadQuad = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 0x03, 0, 8);
            SQspiCommandParameters pageProgrammingQuad = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 4, 4, 0x03, 0, 0, 0x05, 0x06, 0xFC, 0, 0xFF);
            // 0x10000 is 65,536 pages. This device has 131,072, so the alternate read and
            // quad-program command sets replace the defaults.
            if (NumUserPages > 0x10000)
            {
                fastReadDual = new SQspiCommandParameters("Read Dual", 0x3C, 1, 1, 2, 0x04, 0, 8);
                fastReadQuad = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 0x04, 0, 8);
                pageProgrammingQuad = new SQspiCommandParameters("Page Programming Quad", 0x3E, 1, 4, 4, 0x04, 0, 0, 0x05, 0x06, 0xFC, 0, 0xFF);
            }

            // Setup the parameters for the Algorithm, inclusive of the device specific differences.
            var parameters = new AlgoMx25AlgorithmSettings(this);

            parameters.DutId = DutId;
            parameters.PageSize = PageSize;
            parameters.OtpPageSize = 16;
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
            // With SrwpBitEnabled false, the mask is 0xFC & 0x7F = 0x7C, which drops bit 7 (Status
            // Register Write Protect). With it true, the mask stays 0xFC.
            parameters.StatusRegisterMask = SrwpBitEnabled ? (byte)0xFC : (byte)(0xFC & 0x7F);
            parameters.ConfigurationRegisterMask = 0x08;                                                           // TB{b3}
            parameters.SecurityRegisterMask = 0x80 | 0x02;                                                         // WPSEL{b7}  LDSO{b1}
            parameters.Wren2CommandEnabled = Wren2CommandEnabled;
            // Assigned before any operation is constructed, because each one receives Parameters.
            Parameters = parameters;

            IDictionary<string, string> flashCrc32params = new Dictionary<string, string>();
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashCrc32params, FpgaApiV04, Parameters, fastReadDual, fastReadQuad, pageProgrammingQuad);
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> otpCrc32Params = new Dictionary<string, string>();
            // Passes 512 / 16 = 32 in the position where the flash region gets its page count.
            // With OtpPageSize set to 16 above, that is 32 × 16 = 512 bytes.
            Otp = new AlgoMx25Otp("4k OTP Area", 512 / 16, otpCrc32Params, FpgaApiV04, Parameters, fastReadDual, pageProgrammingQuad, 0);
            MemoryRegions.Add(Otp);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // The order of these Add calls fixes indexes 0 to 3, which ConstructOperationQueue
            // uses directly. Reordering or inserting here changes which operation each queue slot
            // runs.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25X35FClearSpb(FpgaApiV04, Parameters, false, false, false));
            // 0x40 is bit 6, which the footnotes list as Quad Enable.
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0));
            // Writes 0x40 (Quad Enable) when FactoryEnabledQeBit is set, and 0x00 otherwise.
            PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, (FactoryEnabledQeBit ? (byte)0x40 : (byte)0x00), 0));
            PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx25X35FLockRegister(FpgaApiV04, Parameters));
            // Used only by the Erase step that ConstructOperationQueue adds for BCE values 1, 3
            // and 4.
            EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);
        }

        /// <inheritdoc/>
        public override string CollectDeviceInfo()
        {
            // Both objects have no members, so the method always returns
            // {"Version":1,"DeviceInfo":{},"FlashInfo":{}}.
            var deviceInfo = new { };
            var flashInfo = new { };
            return JsonConvert.SerializeObject(new { Version = 1, DeviceInfo = deviceInfo, FlashInfo = flashInfo });
        }

        /// <inheritdoc/>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // Converting to int lets the value be compared with the JobProcess members and used in
            // the switch below.
            int jobProcess = Convert.ToInt32(JobProcessEnum);   // converted from the Enum JobProcess, a Job Type Selector.

            if (type == ExecutionFlowType.Unit)
            {
                // Any job other than Program, Verify included, sets Verify, so the protection
                // and clearing steps below run only for a Program job.
                Parameters.JobOperation = (jobProcess == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify);
                // Index 0 is the IdCheckOperation added first in Init, so every Unit flow starts
                // with the ID check.
                queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));                            // IdCheckOperation

                // Even with BCE and Program in the "Job", the RDSR and WRSR are only executed
                // If program is in the job as well.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));                     // AlgoMx25CheckOtpProtection
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2]));                     // AlgoMx25X35FClearSpb
                    queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[3]));                     // AlgoMx25X35FClearStatusAndConfig
                }

                // For example, value 4 gives BlankCheck, then Erase, then EraseVerify. Value 2
                // gives only EraseVerify, with no erase before it.
                int bceProcess = Convert.ToInt32(JobBceProcessEnum);
                if (bceProcess == BceBlankCheckEraseBlankCheck)
                {
                    // BlankCheck and EraseVerify carry enabledRegions, while Erase uses only
                    // EraseOperation. So the erase step does not depend on which regions are
                    // enabled.
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));   // BCE1   Optional
                }

                if (bceProcess == BceBlankCheckEraseBlankCheck || bceProcess == BceEraseBlankCheck || bceProcess == BceEraseOnly)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));                          // Erase
                }

                if (bceProcess == BceBlankCheckEraseBlankCheck || bceProcess == BceEraseBlankCheck || bceProcess == BceBlankCheckOnly)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));   // BCE2   Optional
                }

                // In the Operation order only do define these operations if they are enabled.
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    // Only Program and Verify jobs add region steps. Any other job value adds
                    // nothing here.
                    switch (jobProcess)
                    {
                        case (int)JobProcess.Program:
                            // Program is always followed by Verify over the same regions.
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));                  // Program
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));                   // Verify
                            break;
                        case (int)JobProcess.Verify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));                   // Verify
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Software)
            {
                // Set the Job Operation to default, if used in execution these will be set before running.
                Parameters.JobOperation = JobOperation.Read;
                // The second flow needs at least one region, so null or empty input throws instead of
                // returning a queue with only the final settings.
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.DevOperationFail, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // The following items re enqueued last qas a safe guard regardless of what actual operation was executed.
            foreach (IOperation operation in PostRegionOperations)
            {
                // These run for Unit, Software and any other flow type; for any other type they
                // are the entire queue. Each one is wrapped with the Pre operation type.
                queue.Enqueue(new DriverOperation(DriverOperationType.Pre, operation));
            }

            return queue;
        }

        /// <inheritdoc/>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Runs on MemoryRanges before the operation lists are validated.
            CheckForOtpData4K(MemoryRanges);
            // The result is whatever ValidateOperations returns for the four pre-region and
            // post-region lists. Any errors it finds are added to the errors collection passed in.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
