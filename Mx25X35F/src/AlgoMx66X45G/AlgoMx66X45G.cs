using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoDioBase;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using Newtonsoft.Json;

namespace Mx25X35F.AlgoMx66X45G
{
    /// <summary>
    /// Algorithm for the Macronix MX66X45G device support. It derives from the MX25X72F algorithm
    /// and changes the device ID, the parameters, the memory regions and the register operations.
    /// </summary>
    public class AlgoMx66X45G : AlgoMx25X72F.AlgoMx25X72F
    {
        /// <summary>
        /// This constructor sets the values that inform VIPER about the Algorithm characteristics for a specific component.
        /// These parameters are used during all Algorithm Job related VIPER operations.
        /// Setting the DeviceId, Version, AlgoTypeVersion and AlgoFlavor Parameters will generate a Driver ID
        /// </summary>
        public AlgoMx66X45G()
        {
            // Name, DeviceId, Version, AlgoTypeVersion and AlgoFlavor together feed
            // CalculateDriverId below, so changing any of them changes the generated Driver ID.
            Name = "Macronix Support";  // Must be unique
            DriverFeature = "Standard Support";
            ReleaseStatus = DriverReleaseStatus.Alpha;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;  // For Manufacturer use only - Not intended for general use by an external user.
            Keywords = "Serial Flash Memory";
            // DeviceId must be set before the CalculateDriverId call further down, because that
            // call reads it.
            DeviceId = 0x8F9B;
            MemorySize = "256MBit";
            Manufacturer = ManufacturerList.Macronix;
            DeviceMenuName = "MX25UW25345GXDQ00";
            PartNamesString = "MX25UW25345GXDQ00,MX25UW25345GXDR00,MX25UW25345GXDS00";
            DevicePackage = "BGA24";
            AdapterListString = "110122,210122,310122";
            // The identifier bytes are passed on to the settings in Init as parameters.ChipId, for
            // the identification check that runs before the regions.
            ChipId = new byte[] { 0xC2, 0x84, 0x39 };
            PageSize = 256;
            NumUserPages = 131072;
            IoVoltage = VoltageLevel.Default_1P8_Volts;
            // Entries marked "&SKIP" are kept apart from the plain pin resource names.
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12&SKIP", "EX13&SKIP", "EX14&SKIP", "EX15&SKIP", "EX16&SKIP", "EX17&SKIP", "EX18&SKIP" };
            // This must stay after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // or the ID is computed from stale values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency.Frequency_100_MHz;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            FootNotes = "Register Definition:\r\n" +
                        "Status Register : B7 - B0\r\n" +
                        "  Bit        Name                               Settings:\r\n" +
                        "  5-2        Block Protection Bits [3:0]        See protected area table\r\n" +
                        "\r\n" +
                        "Configuration Register: B7 - B0\r\n" +
                        "  Bit        Name                               Settings:\r\n" +
                        "   3         TB (Top/Bottom Select)             0: Top protected (Default), 1: Bottom protected (OTP)\r\n" +
                        "\r\n" +
                        "Configuration Register 2 at address 0x40000000: B7 - B0\r\n" +
                        "  Bit        Name                               Settings:\r\n" +
                        "   3         CRCEN# (Enable Parity Checking)    0: Enable (OTP), 1: Disable (Default)\r\n" +
                        "   1         DEFDOPI#                           0: Enable (OTP), 1: Disable (Default)\r\n" +
                        "   0         DEFSOPI#                           0: Enable (OTP), 1: Disable (Default)\r\n" +
                        "\r\n" +
                        "    DEFDOPI# and DEFSOPI# control the default peripheral interface mode of the device on power up.\r\n" +
                        "    When both are set to '1' then the default mode is SPI. When DEFDOPI# is set to '0' and DEFSOPI# \r\n" +
                        "    is set to '1' then the default mode is DTR OPI. When DEFDOPI# is set to '1' and DEFSPOI# is set \r\n" +
                        "    to '0' then the default mode is STR OPI. Both set to '0' is an invalid value and is blocked.\r\n" +
                        "\r\n" +
                        "Security Register: B7 - B0\r\n" +
                        "  Bit        Name                               Settings:\r\n" +
                        "   7         WPSEL (Write Protection Select)    0: Block Protection Mode (Default), 1: Advanced Sector Protection Mode (OTP)\r\n" +
                        "   1         LDSO (Lock-Down Secured OTP)       0: Not Lock-Down (Default), 1: Lock-Down (OTP)\r\n" +
                        "\r\n" +
                        "Fast Boot Register: B31 - B0\r\n" +
                        "  Bit        Name                               Settings:\r\n" +
                        " 31-4        FBSA (FastBoot Start Address)      Boundary address for start of boot code access\r\n" +
                        "  2-1        FBSD (FastBoot Start Delay Cycle)  See FastBoot Delay table\r\n" +
                        "   0         FBE (FastBoot Enable)              0: FastBoot Enable, 1: FastBoot Not Enable (Default)\r\n" +
                        "\r\n" +
                        "    Give the necessary data in the format of FF-FF-FF-FF. Where each byte of data to be written to the Fast Boot Register is\r\n" +
                        "    separated by the - character.\r\n" +
                        "\r\n" +
                        "Lock Register: B7 - B0\r\n" +
                        "  Bit        Name                               Settings:\r\n" +
                        "   6         SPBLKDN (SPB Lock Down)            1: Not Enabled (Default), 0: Enabled (OTP) (Becomes volatile and default if PPML is enabled)\r\n" +
                        "   2         Password Protection Mode Lock      0: PPML Enable (OTP), 1: Solid Protection Mode (Default)\r\n" +
                        "\r\n" +
                        "Password Register: B63 - B0\r\n" +
                        "  Bit        Name                               Settings:\r\n" +
                        " 63-0        PWD (Hidden Password)              64 bit password (OTP)\r\n" +
                        "\r\n" +
                        "    The Password Register can not be changed in any way once it has been written to once. Give the necessary data in the format\r\n" +
                        "    of FF-FF-FF-FF-FF-FF-FF-FF. Where each byte of data to be written to the Password Register is separated by the - character.\r\n";
            // Counts the SPB registers from the main array size. Each 64KB block gets one
            // register, and the footnote's extra 4KB sectors at the top and bottom add 30.
            // Example: 256 * 131072 = 33554432 bytes, divided by 65536 gives 512 blocks, plus 30
            // gives 542 registers, indexed 0 - 541.
            long lSpbsNum = (PageSize * NumUserPages) / (64 * 1024) + 30;
            FootNotes += "\r\n" +
                         "WPSEL:\r\n" +
                         "    When WPSEL is Enabled, the Block Protection bits (Status register bits 5-2) no longer performs any function and become read only.\r\n" +
                         "    The Block Protection bits (Status register bits 5-2) will be permanently set to a value of 1.\r\n" +
                         "    The TB (Top/Bottom select) no longer performs any function.\r\n" +
                         "\r\n" +
                         "Sector Protection Mode:\r\n" +
                         "    A SPB register is assigned to each 4KB sector in the top and bottom 64KB of memory and to each 64KB block in the remaining memory.\r\n" +
                         "    Settings the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.";
            // The count shown to the user comes from lSpbsNum, so it follows any change to
            // PageSize or NumUserPages.
            FootNotes += "\r\n" +
                         "    This device has " + lSpbsNum.ToString() + " SPB registers, indexed 0 - " + (lSpbsNum - 1).ToString();
            FootNotes += "\r\n" +
                         "    To set a single SPB register, enter its index\r\n" +
                         "    Example: To set SPB at index 13, enter 13\r\n" + 
                         "\r\n" +
                         "    To set a range of SPB registers, separate the low and high register indexes with a hyphen\r\n" + 
                         "    Example: To set SPBs at indexes 3 - 17, enter 3-17\r\n" + 
                         "\r\n" +
                         "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n" +
                         "    Example: To set SPB at indexes 13, 22 - 27, 31 - 40, and 47, enter 13,22-27,31-40,47";
            FootNotes += "\r\n" +
                         "\r\n" +
                         "Additional Notes:\r\n" +
                         "    4K Customer OTP Area:\r\n" +
                         "        - May be locked by the customer (Lock-Down secured OTP bit in the security register)\r\n" +
                         "    4K Factory OTP Area:\r\n" +
                         "        - May only be locked by the factory\r\n" +
                         "        - May contain unique identifiers placed by the factory";
            // The interface version string is set last, after all descriptive properties.
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// The Parameters property provides a handle to the parameter object.
        /// This instance is used to pass the Job parameters to the Algorithm when Run() is called.
        /// </summary>
        public AlgoMx66X45GAlgorithmSettings Parameters { get; set; }

        /// <summary>
        /// Otp represents the Macronix customer OTP region of the device.
        /// The OTP Region is the customer (user) specified/programmed memory area.
        /// </summary>
        [MemoryRegion("Customer OTP")]
        public AlgoMx66X45GOtp? Otp { get; set; }

        /// <summary>
        /// FactoryOtp represents the Macronix factory OTP region of the device.
        /// The OTP Region is programmed and locked by the factory.
        /// </summary>
        [MemoryRegion("Factory OTP")]
        public AlgoMx66X45GOtp? FactoryOtp { get; set; }

        /// <summary>
        /// Initialize() method is invoked by VIPER before starting a job instance.
        /// When this method gets called the Algorithm is guaranteed to have a valid
        /// reference of all Algo services.
        /// </summary>
        public override void Init()
        {
            // Adapter IDs and part names are parsed from the comma-separated strings set in the
            // constructor, so those strings must stay comma-separated.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The result is null if FpgaApi is not an AlgoFpgaApiv04; every operation built below
            // receives this reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // One read command with a 4-byte address and single lanes. FlashCrc32 receives it
            // twice, and both OTP regions receive it for reading.
            SQspiCommandParameters fastRead = new SQspiCommandParameters("Read at Higher Speed",
                                                                     0x0C,   /* Opcode */
                                                                     1,      /* Opcode lanes */
                                                                     1,      /* Address lanes */
                                                                     1,      /* Data lanes */
                                                                     4,      /* Address size in bytes */
                                                                     0,
                                                                     8);


            // The write command used for programming the main flash and both OTP regions. Busy
            // polling uses mask 0xFC with an expected value of 0x00.
            SQspiCommandParameters pageProgram = new SQspiCommandParameters("Page Program",
                                                                0x12,   /* Opcode */
                                                                1,      /* Opcode lanes */
                                                                1,      /* Address lanes */
                                                                1,      /* Data lanes */
                                                                4,      /* Address size in bytes */
                                                                0,
                                                                0,
                                                                5,      /* Busy bit */
                                                                6,      /* Status register */
                                                                0xFC,   /* Busy mask */
                                                                0x00,   /* Busy value */
                                                                0xFF);  /* Status mask */

            // Settings are created in Init, not in the constructor, because they copy DutId and
            // the other values known once VIPER has prepared the instance.
            AlgoMx66X45GAlgorithmSettings parameters = new AlgoMx66X45GAlgorithmSettings(this);
            parameters.DutId = DutId;
            parameters.PageSize = PageSize;
            parameters.OtpPageSize = PageSize;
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
            // Masks select which register bits the application may change. 0x3C covers status bits
            // 5-2, the block protection bits described in FootNotes.
            parameters.StatusRegisterMask = 0x3C;
            parameters.ConfigurationRegisterMask = 0x07;
            // 0x0B covers configuration register 2 bits 3, 1 and 0 (CRCEN#, DEFDOPI#, DEFSOPI#).
            parameters.ConfigurationRegister2Mask = 0x0B;
            // 0x82 covers security register bits 7 (WPSEL) and 1 (LDSO).
            parameters.SecurityRegisterMask = 0x82;
            parameters.FastBootRegisterMask = new byte[] { 0xFF, 0xFF, 0xFF, 0xF7 };
            // 0x44 covers lock register bits 6 (SPBLKDN) and 2 (Password Protection Mode Lock).
            parameters.LockRegisterMask = 0x44;
            // Parameters must be assigned before the regions and operations below are built,
            // because each of them receives this reference.
            Parameters = parameters;

            var regionFeatures = new Dictionary<string, string>();

            // The main flash region covers all NumUserPages pages and gets its own empty feature
            // dictionary.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, regionFeatures, FpgaApiV04, Parameters, fastRead, fastRead, pageProgram);

            MemoryRegions.Add(FlashCrc32);

            // A new dictionary replaces the flash one. Both OTP regions below share this same
            // instance.
            regionFeatures = new Dictionary<string, string>();

            // Both OTP regions have 2 pages of PageSize bytes. The last argument, 0x0 here and 0x2
            // for the factory area, is what tells the two areas apart.
            Otp = new AlgoMx66X45GOtp("4k-bit Customer OTP Area", 2, regionFeatures,
                                           FpgaApiV04, Parameters, fastRead, pageProgram, 0x0);

            // Regions are added in order: flash, customer OTP, factory OTP. Region indexes in
            // enabledRegions follow this order.
            MemoryRegions.Add(Otp);

            FactoryOtp = new AlgoMx66X45GOtp("4k-bit Factory OTP Area", 2, regionFeatures,
                                           FpgaApiV04, Parameters, fastRead, pageProgram, 0x2);

            MemoryRegions.Add(FactoryOtp);

            // Initialize power-up and power-down.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);

            // Initialize pre-region operations.
            PreRegionOperations.Add(new AlgoMx25X35FDummyRead(FpgaApiV04));
            // The order of PreRegionOperations is relied on by index in ConstructOperationQueue.
            // Index 0 is the dummy read, 1 the ID check, 2 the OTP protection check, 3 the SPB
            // clear, and 4 the status and config clear. Inserting or reordering entries here
            // changes which step runs where.
            PreRegionOperations.Add(new AlgoMx66X45GIdCheckResetMode(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
            // SPB clearing must come before the status and config clear, and only takes effect
            // when WPSEL is set on the device.
            PreRegionOperations.Add(new AlgoMx66X45GClearSpb(FpgaApiV04, Parameters));
            // Clears Config and Status register
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0, 7));

            // Initialize post-region operations.
            PostRegionOperations.Add(new AlgoMx66X45GStatusAndConfigs(FpgaApiV04, Parameters));
            // Post-region operations are queued in this order for every job type, so register
            // writes happen after any programming.
            PostRegionOperations.Add(new AlgoMx25X35FFastBootRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx66X45GPasswordRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx66X45GPpmLockRegisterSpblkdn(FpgaApiV04, Parameters));
        }

        /// <summary>
        /// Collects the specific device's information.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // Both OTP entries are empty objects, so the JSON always carries Version 1 with empty
            // CustomerOtp and FactoryOtp.
            var customerOneTimeProgram = new { };

            var factoryOneTimeProgram = new { };

            return JsonConvert.SerializeObject(new { Version = 1, CustomerOtp = customerOneTimeProgram, FactoryOtp = factoryOneTimeProgram });
        }

        /// <summary>
        /// Method which constructs DriverOperations for the given job operation type and enabled memory regions
        /// </summary>
        /// <param name="type">A value from ExecutionFlowType enumeration which must be supported by subdriver</param>
        /// <param name="enabledRegions">An array of memory region indexes(corresponding to thos given in CollectDeviceStructure)
        /// that are enabled for a job. Length of zero indicates whole chip operation</param>
        /// <returns>A queue of driver operations to be performed for the given parameters</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operations = new Queue<DriverOperation>();

            // JobProcessEnum is treated numerically. 0 means Pattern Program and 1 means Content
            // Program. Any other value queues no program or verify step.
            int jobOperationType = Convert.ToInt32(JobProcessEnum);

            // The dummy read and the ID check are always queued first, for every flow type.
            operations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));
            operations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));

            if (type == ExecutionFlowType.Unit)
            {
                // Pattern Program maps to JobOperation.Program. Every other value, including
                // Content Program, maps to Verify.
                Parameters.JobOperation = jobOperationType == (int)JobProcess.Program ?
                    JobOperation.Program : // Pattern Program
                    JobOperation.Verify; // Program Content & Job BCE
                
                // The protection checks and the register clears (indexes 2-4) run only for Pattern
                // Program.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2]));
                    operations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[3]));
                    operations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[4]));
                }

                // JobBceProcessEnum is also numeric. 4 queues a blank check, an erase and an erase
                // verify. 3 queues an erase and an erase verify. 1 queues only the erase, and 2 only
                // the erase verify. Other values queue none of these.
                int jobBceOperationType = Convert.ToInt32(JobBceProcessEnum);

                if (jobBceOperationType == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                {
                    // The blank check must be queued before the erase, since it checks the device
                    // as it was found.
                    operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                if (jobBceOperationType == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceOperationType == (int)JobBceProcess.BlankCheckErase || jobBceOperationType == (int)JobBceProcess.Erase)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                if (jobBceOperationType == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceOperationType == (int)JobBceProcess.BlankCheckErase || jobBceOperationType == (int)JobBceProcess.BlankCheck)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));
                }

                // Program Loop
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Program and Verify are queued only when at least one region is enabled. A
                    // null or empty array skips them, even though an empty array means whole chip
                    // elsewhere.
                    if (jobOperationType == (int)JobProcess.Program) // Pattern Program
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                        operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                    }
                    else if (jobOperationType == (int)JobProcess.Verify)  // Content Program
                    {
                        // Content Program queues only Verify here, with no Program step.
                        operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                    }
                }
            }

            // Post-region register operations are queued for every flow type, before the verify
            // step of the Software flow.
            foreach (IRun op in PostRegionOperations)
            {
                operations.Enqueue(new DriverOperation(DriverOperationType.Pre, op));
            }

            if (type == ExecutionFlowType.Software)
            {
                // The Software flow sets JobOperation to Read, so later steps do not see the
                // previous job's mode.
                Parameters.JobOperation = JobOperation.Read;
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    // A verify needs at least one region. The exception is thrown after the queue
                    // has been built, so no queue is returned.
                    throw new ViperException(ErrorCodes.ILLEGAL_ARGUMENT, "ConstructOperationQueue has been called without a region enabled.");
                }                
            }
            return operations;
        }

        /// <summary>
        /// Method to validate an Algo's state before performing a job. Usually involves validating the Algo's parameters.
        /// </summary>
        /// <param name="errors">A structure containing validation errors that should be fixed before the job can proceed.
        /// Each error is detected in a specific algo component and has a target object allowing the user to fix the error conveniently</param>
        /// <returns></returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // This method is for checking the settings of the driver.
            CheckForOtpData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
