/*
 * Defines the driver for one Macronix 1-Gbit serial flash, plus a step that switches the device
 * into or out of 4-byte addressing. The constructor fixes the device identity, the geometry and
 * the help text. Init then builds one shared settings object and registers the Flash region and
 * ordered lists of pre-region and post-region steps, each given the same FPGA API and settings.
 * ConstructOperationQueue picks steps out of those lists by position, so Init must run first and
 * the list order must match the indices used there. Validate writes the selected Flash ranges into
 * FlashSubRangeIndices as a comma-separated start,end list, the format the DPB-clearing step
 * parses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Newtonsoft.Json;

using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;
using AlgoFoundation;

namespace Mx25X35F.AlgoMx66Xxx59G
{
    /// <summary>
    /// Builds on AlgoMx25X72F and overrides Init, CollectDeviceInfo, ConstructOperationQueue and
    /// Validate for the MX66L1G59GMI-10G in the SO16 package.
    /// </summary>
    public class AlgoMx66Xxx59G : AlgoMx25X72F.AlgoMx25X72F
    {
        #region Configurables

        /// <summary>
        /// Holds comma-separated pairs of start and inclusive end byte offsets inside Flash region
        /// index 0. Validate rebuilds it on every call, and it is empty when no sub-range of that
        /// region is selected.
        /// </summary>
        [Configurable("Flash SubRangeIndices")]
        public string FlashSubRangeIndices { get; set; }

        #endregion

        /// <summary>
        /// Shared by every step Init creates; it is only assigned in Init, so it stays null until
        /// Init has run.
        /// </summary>
        public AlgoMx66X45G.AlgoMx66Xxx59GAlgorithmSettings Parameters { get; set; }

        // constructor
        public AlgoMx66Xxx59G()
            : base()
        {
            Name = "Macronix Support";
            DriverFeature = "Standard Support";
            ReleaseStatus = DriverReleaseStatus.Beta;

            // These four properties are needed to come up with a driver ID.
            // The set me a concrete device id.  If the device behaves differently then change the AlgoVersion.
            // If  a special flavor, such as ECC, is required then change the AlgoFlavor.
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;

            //Default Values
            Keywords = "Serial Flash Memory";

            // default setting - Update as needed
            DeviceId = 0x870f;

            // If common memory size it can be included on this Model.  But usually it is added to the Configurables or Visibles.
            MemorySize = "1-Gbit";

            // default setting - update according to the actual manufacturer
            Manufacturer = ManufacturerList.Macronix;

            // default setting - Name must show in the lisence file in the list of FLASH Options
            DeviceMenuName = "MX66L1G59GMI-10G";

            // default setting - The partnames must show in the lisence file for this to execute
            PartNamesString = "MX66L1G59GMI-10G";

            // Packages must show in the parts collection of the license file
            DevicePackage = "SO16";

            // Adapter list from the lisence file.  At least one adapter is required.
            AdapterListString = "130106";

            // Device parameters required for all algos
            ChipId = new byte[] { 0xC2, 0x26, 0x1b };
            // 256-byte pages times 0x80000 pages gives 0x8000000 bytes (134,217,728), which
            // matches the 1-Gbit MemorySize set above.
            PageSize = 0x0100;
            NumUserPages = 0x80000;
            IoVoltage = VoltageLevel.V3_3;   // many of the following numbers come from the Flashconfig file and may change.
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };   // default value for the mcu

            // create ID for the algo
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ClockSpeed = ClockFrequency.CLOCK_50MHZ;

            // These items come from the loadfile program.  These are default values, but can be changed here if necesaary
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            // This is the fixed part of the help text; the SPB count is appended afterwards
            // because it has to be computed from the device size.
            FootNotes =
            "Register Definition:\r\n" +
            "Status Register : B7 - B0\r\n" +
            "	Bit		Name							                        Settings:\r\n" +
            "	6		QE (Quad Enable)			        		            0: Quad Disable (Default), 1: Quad Enable\r\n" +
            "\r\n" +
            "Configuration Register : B7 - B0\r\n" +
            "	Bit		Name							                        Settings:\r\n" +
            "	3		TB (Top/Bottom Selected)				        0: Top Area Protect (Default), 1: Bottom Area Protect (OTP)\r\n" +
            "\r\n" +
            "Fast Boot Register : B31 - B0\r\n" +
            "	Bit		Name							                        Settings:\r\n" +
            "	31-4	FBSA (FastBoot Start Address)			                16-byte boundary address for the start of boot code access (Default 0xFFFFFFF)\r\n" +
            "	2-1		FBSD (FastBoot Start Delay Cycle)	                        See 'FastBoot Start Delay Table' on data sheet\r\n" +
            "	0		FBE (FastBoot Enable)					        0: FastBoot is Enabled, 1: FastBoot is Disabled (Default)\r\n" +
            "\r\n" +
            "Lock Register : B15 - B0\r\n" +
            "	Bit		Name							                        Settings:\r\n" +
            "	6		SPBLKDN# (SPB Lock Down Bit)		                        0: SPBLKDN# Enable (OTP) (Becomes volatile if PPM is Enabled), 1: SPBLKDN Disabled (Default)\r\n" +
            "	2		Password Protection Mode Lock Bit	                        0: Password Protection Mode Enabled (OTP), 1: Solid Protection Mode (Default)\r\n" +
            "\r\n" +
            "	A device will start in Solid Protection Mode with the SPBLKDN# disabled. The device can then be kept in this mode, changed to be in Password\r\n" +
            "	protection mode, or kept in Solid Protection Mode with the SPBLKDN# enabled. Once the device has been taken out of Solid Protection Mode with\r\n" +
            "	SPBLKDN# bit disabled, it can no longer be changed to another mode. Password Protection Mode and SPBLKDN# are mutually exclusive. Once the\r\n" +
            "	SPBLKDN# bit has been set in Solid Protection Mode new SPBs cannot be locked, but in Password Protection Mode new SPBs can be locked if the\r\n" +
            "	correct password for the device is given.\r\n" +
            "\r\n" +
            "Password Register : B63 - B0\r\n" +
            "	Bit		Name							                        Settings:\r\n" +
            "	63-0		PWD (Hidden Password)					        64 bit password (OTP)\r\n" +
            "\r\n" +
            "	IMPORTANT: The password register may be programmed to once. Once it has it will lock and not be able to be programmed to again\r\n" +
            "\r\n" +
            "	IMPORTANT: You must set the password before changing the device to Password Protection Mode. Not doing so will result in being unable to change\r\n" +
            "	the SPBLKDN# bit to 1, and being unable to lock additional SPBs once in Password Protection Mode.\r\n" +
            "\r\n" +
            "Sector Protection Mode:\r\n" +
            "    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.\r\n" +
            "    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.\r\n";

            // The count is derived from PageSize times NumUserPages, so the footnote follows any
            // change to those two values; the highest index shown is the count minus one.
            long spbRegistersCount = AlgoMx25X35FSecuritySettings.SpbRegistersCount(PageSize * NumUserPages);
            FootNotes +=
            "\r\n" +
            "    This device has " + spbRegistersCount + " SPB registers, indexed 0 - " + (spbRegistersCount-1) +
            "\r\n";

            FootNotes +=
            "\r\n" +
            "    To set a single SPB register, enter its index\r\n" +
            "    Example: To set SPB at index 13, enter 13\r\n" +
            "\r\n" +
            "    To set a range of SPB registers, separate the low and high register indexes with a hyphen\r\n" +
            "    Example: To set SPBs at indexes 3 - 17, enter 3-17\r\n" +
            "\r\n" +
            "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n" +
            "    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47\r\n";

            FootNotes +=
            "\r\n" +
            "Additional Notes: \r\n" +
            "    4k Customer OTP Area\r\n" +
			"		- Default locked by factory\r\n" +
			"		- May contain unique identifiers placed by the factory\r\n" +
            "    4k Factory OTP Area\r\n" +
			"		- Default locked by factory\r\n" +
			"		- May contain unique identifiers placed by the factory\r\n" +
			"\r\n" +
			"	The OTP Area come locked on the device by default and cannot be programmed. The contents of both the customer and the factory OTP are \r\n" +
			"	reported in the ConneX record after the device has been programmed and verified, or verified.";

            // Leave this alone for the most part.  It keeps track of the changes will keep using the last one if there have been no changes.
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Turns the constructor's defaults into runtime objects. Every step below receives
        /// FpgaApiV04 and Parameters, so both are assigned before the step lists are filled.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as-cast yields null when FpgaApi is not an AlgoFpgaApiv04, and each operation
            // built below would then hold that null API.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // These three command sets are only used by the Flash CRC region constructed below,
            // which receives them for reading and quad programming.
            SQspiCommandParameters readCmd = new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 4, 0, 0);                          // Normal Read
            SQspiCommandParameters fastReadCmd = new SQspiCommandParameters("Quad Read", 0xEB, 4, 4, 4, 4, 0, 6);                  // Fast Read
            SQspiCommandParameters quadWriteCmd = new SQspiCommandParameters("Quad Page Program", 0x02, 4, 4, 4, 4, 0, 0, 5, 6, 0xFE, 0x00, 0xFF);   // Quad Write

            // The settings object receives this driver, then copies of the constructor's values;
            // value fields such as PageSize are copies, so a change made after Init does not reach
            // the steps.
            this.Parameters = new AlgoMx66X45G.AlgoMx66Xxx59GAlgorithmSettings(this);
            Parameters.DutId = DutId;
            Parameters.PageSize = PageSize;
            // Unlike the other fields, the OTP page size is a fixed 256 here rather than a copy of
            // a driver property.
            Parameters.OtpPageSize = 256;
            Parameters.NumUserPages = NumUserPages;
            Parameters.ClockSpeed = ClockSpeed;
            Parameters.DataWidth = DataWidth;
            Parameters.DataMode = DataMode;
            Parameters.IoVoltage = IoVoltage;
            Parameters.InitTimeoutMs = InitTimeoutMs;
            Parameters.BusyTimeoutMs = BusyTimeoutMs;
            Parameters.EraseTimeoutMs = EraseTimeoutMs;
            Parameters.ChipId = ChipId;
            Parameters.BlankState = BlankState;
            Parameters.StatusRegisterMask = 0xc0; //this is hitting for no SRP
            Parameters.ConfigurationRegisterMask = 0xff;
            Parameters.SecurityRegisterMask = 0x80;

            // The Flash region gets an empty variable map. FlashCrc32 is the only region added
            // here, so when the list starts empty it is region index 0, the index
            // SerializeMemoryRange filters on.
            IDictionary<string, string> varsFlash = new Dictionary<string, string>();
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, varsFlash, FpgaApiV04, Parameters,
                    readCmd, fastReadCmd, quadWriteCmd);
            MemoryRegions.Add(FlashCrc32);
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue fetches these steps by position: 0 dummy read, 1 ID check, 2
            // enter 4-byte mode, 3 clear status and configuration, 4 clear DPBs, 5 and 6 the two
            // SPI/QPI mode steps, 7 SPB pre-read. Inserting or reordering an Add shifts every
            // later index and silently runs the wrong step.
            PreRegionOperations.Add(new AlgoMx25X35FDummyRead(FpgaApiV04));
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            // The same class with false is added to the post list, so each run enters 4-byte mode
            // near its start and leaves it near its end.
            PreRegionOperations.Add(new AlgoMx66Xxx59G4ByteAddress(FpgaApiV04, Parameters, true));                          // 4 byte address mode
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0, 0x27));
            PreRegionOperations.Add(new AlgoMx66Xxx59GClearDpb(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx66Xxx59GEnableSpiOrQpi(FpgaApiV04, Parameters, false));
            PreRegionOperations.Add(new AlgoMx66Xxx59GEnableSpiOrQpi(FpgaApiV04, Parameters, true));
            PreRegionOperations.Add(new AlgoMx66X45G.AlgoMx66Xxx59GPreReadSpb(FpgaApiV04, Parameters));

            // Every entry here is appended, in this order, after all other steps of every queue
            // whatever the flow type. As a result, the OTP read, the register steps and the
            // security settings always follow the region work.
            PostRegionOperations.Add(new AlgoMx66Xxx59GEnableSpiOrQpi(FpgaApiV04, Parameters, true));
            PostRegionOperations.Add(new AlgoMx66Xxx59GReadOtpData(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx66Xxx59G4ByteAddress(FpgaApiV04, Parameters, false));                          // 4 byte address mode
            PostRegionOperations.Add(new AlgoMx66Xxx59GStatusAndConfig(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx25X35FFastBootRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx66Xxx59GPasswordRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx66Xxx59GSecuritySettings(FpgaApiV04, Parameters));
            // The erase step stays outside both lists and is enqueued only for the BCE choices
            // that include an erase.
            EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);

        }
        /// <summary>
        /// Splits the first 1024 bytes of Parameters.UniqueId into two 512-byte halves, turns each
        /// half into a string and returns both as JSON. UniqueId must already hold at least 1024
        /// bytes, or the copy loop throws IndexOutOfRangeException.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            byte[] upperData = new byte[512];
            byte[] lowerData = new byte[512];

            // An index below 512 goes to the same position in lowerData, and a higher one is
            // shifted down by 512; for example, i = 700 lands in upperData[188].
            for (int i = 0; i < 512 * 2; i++)
            {
                if (i < 512)
                {
                    lowerData[i] = Parameters.UniqueId[i];
                }
                else
                {
                    upperData[i - 512] = Parameters.UniqueId[i];
                }
            }
            string lowerString = FpgaApiV04.CreateStringFromBuffer("", lowerData);
            string upperString = FpgaApiV04.CreateStringFromBuffer("", upperData);
            var uniqueIdInfo = new { Lower = lowerString, Upper = upperString };
            var issueInfo = new { };
            // This serializes to
            // {"SchemaVersion":1,"UniqueId":{"Lower":...,"Upper":...},"Issues":{}}. The empty
            // anonymous object becomes an empty JSON object, not null.
            var reportObj = new { SchemaVersion = 1, UniqueId = uniqueIdInfo, Issues = issueInfo };

            return JsonConvert.SerializeObject(reportObj);
        }
        /// <summary>
        /// Builds the ordered steps for one run: three fixed leading steps, then the flow-specific
        /// steps, then all post steps. It also sets Parameters.JobOperation, which every step
        /// shares. Example: a unit flow with Program, BlankCheckErase and one region gives 19
        /// entries: steps 0 to 6, Erase, 5, EraseVerify, Program, Verify, and the seven post steps.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var retVal = new Queue<DriverOperation>();
            // JobProcessEnum is turned into an int so it can be compared with the JobProcess
            // values cast the same way below.
            var jobProcess = Convert.ToInt32(JobProcessEnum);

            // Every queue starts with the dummy read, the ID check and entering 4-byte mode,
            // whatever the flow type or job.
            retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0], null));                                  // Dummy Read
            retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1], null));                                  // ReadId
            retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2], null));                                  // 4 byte address mode

            if (type == ExecutionFlowType.Unit)
            {
                // Any job process other than Program is treated as Verify here.
                Parameters.JobOperation = (jobProcess == (int)JobProcess.Program) ? JobOperation.Program : JobOperation.Verify;
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // These three steps run only for Program jobs; a Verify job leaves the status,
                    // configuration and DPB state as it found them.
                    retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[3], null));                          // Clear status and config registers
                    retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[4], null));                          // Clear and Check for DPBs
                    retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[5], null));                          // Disable SPI mode
                }

                var bceType = Convert.ToInt32(JobBceProcessEnum);
                // 4 adds a blank check; 4, 3 and 1 add the block erase; 4, 3 and 2 add the erase
                // verify.
                if (bceType == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }
                if ((bceType == (int)JobBceProcess.BlankCheckEraseBlankCheck) || (bceType == (int)JobBceProcess.BlankCheckErase) || (bceType == (int)JobBceProcess.Erase))
                {
                    // The erase is wrapped by step 6 before it and step 5 after it, so the mode
                    // that step 5 sets is back in place before the verify and program steps.
                    retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[6], null));                          // Enable SPI mode
                    retVal.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));                                // block erase operation
                    retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[5], null));                          // Disable SPI mode
                }

                if ((bceType == (int)JobBceProcess.BlankCheckEraseBlankCheck) || (bceType == (int)JobBceProcess.BlankCheckErase) || (bceType == (int)JobBceProcess.BlankCheck))
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));
                }

                // Program and Verify are gated on a non-empty region list, while blank check and
                // erase verify above receive the list even when it is null or empty. Job processes
                // other than Program and Verify add nothing at this point.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (jobProcess)
                    {
                        case (int)JobProcess.Program:     // program and verify
                            retVal.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            retVal.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:     // verify only
                            retVal.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Software)
            {
                // The software flow reads the SPBs and then only verifies, with JobOperation set
                // to Read; it adds no erase or program step of its own.
                retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[7], null));                              // Read SPB
                Parameters.JobOperation = JobOperation.Read;

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
            }

            // Post steps are wrapped with the Pre type as well. Flow types other than Unit and
            // Software get only the three leading steps and these.
            foreach (IRun op in PostRegionOperations)
            {
                retVal.Enqueue(new DriverOperation(DriverOperationType.Pre, op, null));
            }

            return retVal;
        }
        /// <summary>
        /// Runs the OTP data check, refreshes FlashSubRangeIndices from the current memory ranges,
        /// then validates both pairs of step lists. Because the refresh happens on every call, the
        /// stored string reflects the ranges as they were at the last Validate.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // now that the actual operations are constructed verify the correct selections have been made.
            CheckForOtpData(base.MemoryRanges);
            FlashSubRangeIndices = SerializeMemoryRange(base.MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Flattens the sub-ranges of region index 0 into start,end byte pairs with an inclusive
        /// end. Example: a sub-range at 4096 with length 8192 gives "4096,12287", and adding one at
        /// 65536 with length 65536 gives "4096,12287,65536,131071". Other regions are ignored, and
        /// no sub-ranges give an empty string.
        /// </summary>
        private string SerializeMemoryRange(IList<MemoryRange> currentRange)
        {
            string buildString = "";

            foreach (MemoryRange range in currentRange)
            {
                if (range.MemoryRegionIndex == 0)
                {
                    foreach (MemorySubRange subRange in range.SubRangeIndexes)
                    {
                        buildString += subRange.FullStartByteOffset.ToString() + ",";
                        buildString += (subRange.FullStartByteOffset + subRange.ByteLength - 1).ToString() + ",";
                    }
                }
            }

            //remove the last comma after looping
            if (buildString != "")
            {
                // Each pair ends with a comma, so the final one is stripped to leave a plain list
                // that splits into an even number of entries.
                buildString = buildString.TrimEnd(',');
            }

            return buildString;
        }
    }

    /// <summary>
    /// Sends the enter or exit 4-byte address command, then confirms the result by reading bit 5 of
    /// the configuration register. The constructor flag picks the direction, so one class serves
    /// both the pre step and the post step.
    /// </summary>
    [Serializable]
    public class AlgoMx66Xxx59G4ByteAddress : IRun, IOperation
    {
        #region Member Variables. . . 

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoFpgaApiv04 _api;
        private AlgoCaltatraMx25.AlgoMx25AlgorithmSettings _parms;
        /// <summary>
        /// True sends opcode 0xB7 and expects bit 5 set; false sends 0xE9 and expects it clear.
        /// </summary>
        private bool _enable4ByteAddress;

        #endregion

        #region ICodeSequence Members. . . 

        public bool Optional => true;

        public string Name => "Activate or Deactivate 4 Byte Address Mode";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        #endregion

        #region Constructors. . . 

        public AlgoMx66Xxx59G4ByteAddress(AlgoFpgaApiv04 api, AlgoCaltatraMx25.AlgoMx25AlgorithmSettings parms, bool enable4ByteAddress)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _enable4ByteAddress = enable4ByteAddress;
        }

        #endregion

        #region IRunCodeSequence Methods. . . 

        /// <summary>
        /// Throws ViperException if the mode command fails, if the register read fails or returns
        /// anything other than one byte, or if bit 5 does not match the requested mode.
        /// </summary>
        public void Run()
        {
            // Perform enter/exit 4-byte mode command
            if (_enable4ByteAddress)
            {
                Logger.Info("Entering 4-byte Mode");
                SQspiCommandParameters commandParams = new SQspiCommandParameters("Enter 4-byte Mode", 0xB7, 1, 1, 1, 0, 0, 0, 5, 0x06, 0xFE, 0x00, 0xFF);
                // The command carries no payload, so an empty buffer and offset 0 are passed.
                spiApiResponse response = _api.WriteCmdFifoData(commandParams, 0, new byte[0], false, false);
                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.SEND_DATA_COMMAND_ERROR,
                                                      $"Activate 4-byte mode Error !!! - Value: {response.ResponseString}");
                }
            }
            else
            {
                Logger.Info("Exiting 4-byte Mode");
                SQspiCommandParameters commandParams = new SQspiCommandParameters("Exit 4-byte Mode", 0xE9, 1, 1, 1, 0, 0, 0, 5, 0x06, 0xFE, 0x00, 0xFF);
                spiApiResponse response = _api.WriteCmdFifoData(commandParams, 0, new byte[0], false, false);
                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.SEND_DATA_COMMAND_ERROR,
                                                      $"Deactivate 4-byte mode Error !!! - Value: {response.ResponseString}");
                }
            }

            // Check bit 5 of the configuration register, which indicates 4-byte address mode
            SQspiCommandParameters cmdParamsReadConfigReg = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 1, 1, 0, 0, 0);
            byte[] rxData;
            // Reads a single byte; the length check below protects the rxData[0] access that
            // follows.
            spiApiResponse readConfigRegRsp = _api.ReadDataFifo(cmdParamsReadConfigReg, 0, 1, 1, out rxData);
            if (readConfigRegRsp.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.READ_DATA_COMMAND_ERROR,
                        $"Read Configuration Register Error !!! - Value: {readConfigRegRsp.ResponseString}");
            }

            if (rxData.Length != 1)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.READ_DATA_COMMAND_ERROR,
                          $"Read Configuration Register Error !!! - Expected Length: 1, Actual Length: {rxData.Length}");
            }

            // Example: when entering, a read of 0x21 masks to 0x20 and passes, while 0x01 masks to
            // 0x00 and throws, reporting an expected value of 20 and an actual value of 00.
            var expectedBit = _enable4ByteAddress ? (byte)0x20 : (byte)0x00;
            if ((rxData[0] & 0x20) != expectedBit)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.SEND_DATA_COMMAND_ERROR,
                        $"{(_enable4ByteAddress ? "Activate" : "Deactivate")} 4-byte mode Error !!! - Expected Value: {expectedBit:X2}, Actual Value: {(rxData[0] & 0x20):X2}");
            }
        }
        #endregion

        #region IOperation Members. . . 

        /// <summary>
        /// These IOperation members are stubs: Validate and Test return false and the data and
        /// message members return null, so this step does all its work in Run.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
