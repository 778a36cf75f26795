using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using ViperExceptions;

namespace Mx25X35F
{
    /// <summary>
    /// Driver for one 128-Mbit serial flash part, built on the shared Mx25 family driver. The
    /// constructor fixes the part description and the footnotes. Init builds the regions and the
    /// pre and post operations, and ConstructOperationQueue puts them in job order by list index.
    /// </summary>
    public class AlgoMx25X35F : AlgoMx25
    {
        public bool ConfigurationRegisterEnabled;
        public bool FactoryEnabledQeBit;
        public bool SrwpBitEnabled;

        /// <summary>
        /// Algo constructor base class for overriding members for algo drivers.
        /// </summary>
        public AlgoMx25X35F()
        {
            Name = "Macronix Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.Macronix;
            ReleaseStatus = DriverReleaseStatus.Released;

            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 0;
            DeviceId = 66702;
            MemorySize = "128-Mbit";
            DeviceMenuName = "MX25U12843GZ4I00";
            PartNamesString = "MX25U12843GZ4I00";
            DevicePackage = "WSON8";
            AdapterListString = "120104,320104";

            // The ID check before other operations compares against these three bytes, so they
            // must match the part exactly.
            ChipId = new byte[] { 0xC2, 0x25, 0x38 };

            PageSize = 0x100;           // 256       
            // 65536 pages of 256 bytes each is 16,777,216 bytes, which is the 128-Mbit stated in
            // MemorySize.
            NumUserPages = 0x10000;     // 65536 

            // Together with the two flags below, these values choose the footnote text in the
            // constructor. In Init they choose the status register mask, which pre operation
            // clears the registers and which post operation restores them.
            ConfigurationRegisterEnabled = true;
            FactoryEnabledQeBit = false;
            // 1 = use SRWP per MXIC, 
            // 0 = Bit 7 is read-only
            SrwpBitEnabled = true;      

            IoVoltage = VoltageLevel.Level_1_8V;   // 1.8V
            Wren2CommandEnabled = true;

            // Unique 8-byte driver ID calculated from DeviceID, Version, AlgoTypeVersion and AlgoFlavor
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);


            ClockSpeed = ClockFrequency.ClockFrequency_65Mhz;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;            // MXIC datasheet: MX25L12835F ERS-SECTOR 50 ms

            FootNotes = "Register definition:" +
                "\r\nStatus Register 1: B7 - B0" +
                "\r\n  Bit        Name                              Settings:";

            // The footnote rows are added from bit 7 down to bit 2, so the table stays in bit
            // order. Keep that order when adding or removing bits.
            if (SrwpBitEnabled)
            FootNotes += "\r\n   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled";

            if (FactoryEnabledQeBit)
                FootNotes += "\r\n   6         Quad Enable                       1: Enabled (default) (cannot be changed)";
            else
                FootNotes += "\r\n   6         Quad Enable                       0: Disabled, 1: Enabled";

            FootNotes += "\r\n  5-2        Block Protection Bits[3:0]        See Protected Area table";

            if (ConfigurationRegisterEnabled)
            {
                FootNotes += "\n" +
                    "\nConfiguration Register: B7 - B0" +
                    "\n  Bit        Name                              Settings:" +
                    "\n   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)";
            }

            FootNotes += "\n" +
                "\nSecurity Register: B7 - B0" +
                "\n  Bit        Name                              Settings:" +
                "\n   7         Write Protection Select           0: Block(Default) 1: Individual Block Protection(OTP) " +
                "\n   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)";

            // Only set to true if the family device requires the WREN2 Command - If true "Enable Factory Mode" will be available in options menu.  
            if (Wren2CommandEnabled)
            {
                DriverFeature = "Factory Mode Support";
                FootNotes += "\r\n" +
                    "\nThis Version does support Factory Mode - Enhanced performance on programming and erase.";

            }
            else
            {
                // This drivers detected feature is built into all drivers so you won't see it listed in any of the other standard parameter driver files
                DriverFeature = "Standard Support";
            }

            FootNotes += "\n" +
                "\nWPSEL:" +
                "\n    When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only." +
                "\n    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1." +
                "\n    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value." +
                "\n" +
                "\nAdditional Notes: " +
                "\n    The first 128 bits of the OTP Area may have been programmed with a unique identification number by the factory." +
                "\n    If the device has been programmed with a unique identification number, programming of the first 128 bits of the OTP area must be avoided";


            // For devices with multiple channel EXn selections, remove unwanted pin selection from pinlist - 
            // each pin selection must include Required and Optional types (No spaces between).
            // Define all pins types for your driver or no pins wil be available for selection
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17&SKIP", "EX18&SKIP" };


            // Algorithm Versioning
            // The 2 character driver ID in this string is used to map V4 drivers to FPGAs.
            // V1 is es_V01, V2 is se_V02, V3 is sq_V03, V4 is spi_V04
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }


        /// <summary>
        /// OTP region to be called out in job file/UI with 'OTPArea' 
        /// Has to be defined as 'MemoryRegion('OTP')' to work properly!!
        /// </summary>
        [MemoryRegion("OTP")]
        public AlgoMx25Otp Otp { get; set; }
       

        public bool Wren2CommandEnabled { get; set; }
        public bool FactoryOtpEnabled { get; set; }

        // Device Passwords
        [Configurable("Device Password", ConfigurationAccess.ReadVisibleWrite)]
        public byte[] Password { get; set; }

        /// <summary>
        /// Initialize all regions, Pre/Post run operations.
        /// </summary>
        public override void Init(){
			
		
			// This is required for the UI generate the list of devices supported in the driver.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // FPGA access for initialization
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            
            /// Prepare the QSPI transfer parameter and address
            SQspiCommandParameters fastReadDualCmdPar = new SQspiCommandParameters("Fast Read Dual", 0x3b, 1, 1, 2, 3, 0, 8);

            SQspiCommandParameters fastReadQuadCmdPar = new SQspiCommandParameters("Fast Read Quad", 0x6b, 1, 1, 4, 3, 0, 8);
            // default is PP(4-4-4) WSPM ResetBit:5 PPSetBit:6 PPResetBit:0xFC PPClearBit:0xFF
           
            SQspiCommandParameters pageProgCmdPar = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 4, 4, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            /// Algorithm specific algorithm settings
            AlgoMx25AlgorithmSettings algoParms = new AlgoMx25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = 0x100,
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

                // Status Register Mask
                StatusRegisterMask = SrwpBitEnabled ? (byte)0xFC : (byte)0x7C,

                // Security Register Mask
                SecurityRegisterMask = 0x82,

                // Clear Configuration Register Mask
                ConfigurationRegisterMask = 0x08,

                Wren2CommandEnabled = this.Wren2CommandEnabled,
            };

            // Assign global parameter set
            Parameters = algoParms;

            //---- FLASH CRC32 ---------------------------------------
            IDictionary<string, string> operationParameters = new Dictionary<string, string>();
            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, operationParameters, FpgaApiV04, Parameters, fastReadDualCmdPar, fastReadQuadCmdPar, pageProgCmdPar);
            MemoryRegions.Add(FlashCrc32);

            //---- OTP CRC32 ---------------------------------------
            IDictionary<string, string> operationParameters4 = new Dictionary<string, string>();
            // 4k OTP Size
            Otp = new AlgoMx25Otp("4k OTP Area", 2, operationParameters4, FpgaApiV04, Parameters, fastReadDualCmdPar, pageProgCmdPar, 0);
            MemoryRegions.Add(Otp);

            //---- Power up device ----------------------------------
            PowerUp = new AlgoDioBase.StdOperations.PowerUpOperation(FpgaApiV04, Parameters);

            //---- Power down device ---------------------------------
            PowerDown = new AlgoDioBase.StdOperations.PowerDownOperation(FpgaApiV04, Parameters);

            //---- Add optional stats requirement before making other device operations
            PreRegionOperations.Add(new AlgoDioBase.StdOperations.IdCheckOperation(FpgaApiV04, Parameters));

            //---- Add optional stats requirement before making other device operations
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));

            //---- Add optional stats requirement before making other device operations
            PreRegionOperations.Add(new AlgoMx25X35FClearIbp(FpgaApiV04, Parameters));


            // Post region operation - can only update bits that are not set alternative write Status registers with same values
            if (ConfigurationRegisterEnabled)
            {
                // 0x40 is the Quad Enable bit (status bit 6). It is passed as the value to hold
                // while the other protection bits are cleared.
                PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0x00));
                // On restore, QE is set back to 1 only when it is factory-enabled. Otherwise the
                // status and configuration values restored are 0.
                PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, Parameters, (byte)(FactoryEnabledQeBit ? 0x40 : 0x00), 0));
            }
            else
            {
                PreRegionOperations.Add(new AlgoMx25X35FClearStatusRegister(FpgaApiV04, Parameters, 0x40));
                PostRegionOperations.Add(new AlgoMx25X35FStatusRegister(FpgaApiV04, Parameters, (byte)(FactoryEnabledQeBit ? 0x40 : 0x00)));
            }

            //---- Optional security post operation -----------------------------
			PostRegionOperations.Add(new AlgoMx25X35FSecurityRegister(FpgaApiV04, Parameters));


            //---- ERASE ----------------------------------------------------
            EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, Parameters);
        }

        #region --- DEVICE SPECIFIC FUNCTIONS --------------------------

        /// <summary>
        /// Collects additional device specific information and returns it in the JSON string for 
        /// the part 'Chip Info' folder.  Currently this information is stored into the Data Manager 
        /// in the ChipInfo table.  Info data can be viewed from the Run Summary Report.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // Both objects are empty, so this always serializes to
            // {"Version":1,"Status":{},"Security":{}}.
            var status = new { };
            var security = new { };

            // Package and send additional data from the driver to UI
            var developerInfo = new { Version = 1, Status = status, Security = security };
            return JsonConvert.SerializeObject(developerInfo);
        }

        /// <summary>
        /// Construct job list operations Requirements here
        /// </summary>
        /// <param name="type">Execution flow type, either unit, software(only for SQI device) or USBKey</param>
        /// <param name="enabledRegions">Regions enabled for operation, can be null, or empty list</param>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> opsQ = new Queue<DriverOperation>();
            // JobProcessEnum is read as a number. 0 means program with verify and 1 means verify
            // only. Any other value queues no region step.
            int jobProcess = Convert.ToInt32(JobProcessEnum);


            if (type == ExecutionFlowType.Unit)
            {
                // set jobOperation in MX25 driver to Program if needed
                Parameters.JobOperation = jobProcess == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;

                // Index 0 is the ID check, and it always runs first in the unit flow.
                opsQ.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));
                // clear block protection register and enable gang unlock
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // These three run only in Program mode and in this order: OTP protection
                    // check, then the block-protection clear, then the status/configuration clear.
                    // The indices must follow the Add order in Init.
                    opsQ.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));
                    // IPB mode: clear Protection bit
                    opsQ.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2]));
                    opsQ.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[3]));
                }

                int jobBceProcess = Convert.ToInt32(JobBceProcessEnum);
                // JobBceProcessEnum is read as a number. 4 runs blank check, erase and erase
                // verify. 3 runs erase and erase verify. 1 runs erase only, and 2 runs erase
                // verify only. Any other value skips all three.
                if (jobBceProcess == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                {
                    opsQ.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }
                if (jobBceProcess == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcess == (int)JobBceProcess.BlankCheckErase || jobBceProcess == (int)JobBceProcess.Erase)
                {
                    // Erase takes no region list and always acts on the whole device, whatever
                    // regions are enabled.
                    opsQ.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }
                if (jobBceProcess == (int)JobBceProcess.BlankCheckEraseBlankCheck || jobBceProcess == (int)JobBceProcess.BlankCheckErase || jobBceProcess == (int)JobBceProcess.BlankCheck)
                {
                    opsQ.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));
                }

                // With a null or empty region list the unit flow still runs the pre steps, erase
                // steps and post steps, but no programming.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (jobProcess)
                    {
                        case (int)JobProcess.Program:
                            //Prog w Verify
                            opsQ.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            opsQ.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:
                            //Verify only
                            opsQ.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        default:
                            break;
                    }
                }
            }
            // Both ifs are checked on their own. A flow type that is neither Unit nor Software
            // gets only the post operations.
            if (type == ExecutionFlowType.Software)
            {
                // set jobOperation in MX25X driver to 'Read'
                Parameters.JobOperation = JobOperation.Read;
                opsQ.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    //Verify  
                    opsQ.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                }
                else
                {
                    // The software flow can only verify, so it must have a region. The queue built
                    // so far is dropped when this throws.
                    throw new ViperException(ErrorCodes.InvalidArgument, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post operations are queued with type Pre, after everything else. They run in the
            // order Init added them: register restore first, then the security register.
            foreach (IRun op in PostRegionOperations)
            {
                opsQ.Enqueue(new DriverOperation(DriverOperationType.Pre, op));
            }

            return opsQ;
        }
        #endregion

        #region --- TEST AND VALIDATION FUNCTIONS ----------------------

        /// <summary>
        /// Algorithm self-validation. 
        /// Include tests for device family during maintenance and enhancement/extension work
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // checks to see if the file data in the otp region is the size of the 4K OTP Array
            // if true - adds 4k OTP width to memory region and hides the 4k OTP region
            CheckForOtpData4K(MemoryRanges);

            // The OTP check above can change MemoryRanges before the operation lists are
            // validated.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
           
        }

        #endregion
    }

    /// <summary>
    /// Clear Individual Block Protection
    /// </summary>
    [Serializable]
    public class AlgoMx25X35FClearIbp : IRun
    {
        /// <summary>
        /// Pre-region operation. When the security register selects individual block protection, it
        /// sends a gang unlock so that programming is not blocked.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// </summary>
        /// <param name="api">the algoApi - the access to the FPGA for the algorithm control & data movement</param>
        /// <param name="parms">the driver parameters</param>
        public AlgoMx25X35FClearIbp(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
        }

        #region IRun Members and Properties  ######################

        /// <summary>
        /// Mark as optional
        /// </summary>
        public bool Optional
        {
            // Marked optional and not run serially. Only the flag is set here, and how the job
            // runner treats it is up to the runner.
            get { return true; }
        }

        /// <summary>
        /// Define with default name - when running Algo will always display this name
        /// </summary>
        public string Name
        {
            get { return "Clear Device Register"; }
        }

        /// <summary>
        /// Will modify device
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// No Serial portion - FALSE
        /// </summary>
        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Enable/Disable Operation
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Clear Individual Block Protection
        /// </summary>
        public void Run()
        {
            // Check Security Register Bit: 7 = 1 - use Individual Block Protection instead of Block Protection register
            SQspiCommandParameters cmdPars = new SQspiCommandParameters("Read Security Register", 0x2B, 1, 0, 1, 0, 0, 0);
            // Reads one byte from the security register. Bit 7 selects individual block protection
            // instead of the BP bits.
            AlgoApi.spiApiResponse resp = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] response);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.CantReadDevice, $"Fail to Read Security Register - " + resp.ResponseString);
            }

            // In block-protection mode (bit 7 clear) nothing is sent here, and the BP bits are
            // left to the status register clear that runs after this.
            if ((response[0] & 0x80) == 0x80)
            {
                // Gang Unlock
                cmdPars = new SQspiCommandParameters("Gang Unlock", 0x98, 1, 0, 1, 0, 0, 0, 5, 6, 0xFE, 0x00, 0xFF);
                // Gang unlock sends no data bytes. The trailing arguments of the command
                // parameters set how the busy status is polled.
                var r = _api.WriteCmdFifoData(cmdPars, 0, new byte[] { }, true, true);
                if (r.Fail)
                {
                    throw new ViperException(ErrorCodes.OperationFailed, $" Failed to clear Individual Block Protection Bits - Status: {r.ResponseValue:X}  ");
                }
            }


        }

        /// <summary>
        /// Validation options
        /// </summary>
        /// <param name="errors">Errors associate with validation</param>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Validate and Test always return false.
            return false;
        }

        /// <summary>
        /// Test method that would be called to simulate device writes in possibly an Emulator.
        /// </summary>
        /// <param name="errors">Errors associate with validation</param>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        #region IOperation Members  ###############################

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return (null);
        }

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return (null);
        }

        #endregion
    }

    /// <summary>
    /// clear security protection bits by gang unlock and passulk command
    /// </summary>
    [Serializable]
    public class AlgoMx25X35FClearSpb : IRun
    {
        /// <summary>
        /// Pre-region operation that clears solid protection bits. The same class covers several
        /// parts whose lock register layout and PASSULK format differ, and the constructor flags
        /// select which.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;
        private bool _passwordEnabled;
        /// <summary>
        /// PASSULK opcode. When the constructor flag asks for it, the form sent adds 4 address
        /// bytes.
        /// </summary>
        private byte _passulkCommand = 0x29;
        /// <summary>
        /// bit True if SPBLKDN bit is in the lock registrer (devices such as: mx25u2033)
        /// bit False if SPBLKDN bit is in the SPB Lock register (devices such as: mx25v8035f)
        /// </summary>
        private bool _spblkdnBitInLockRegister;
        /// <summary>
        /// bit True if PASSULK command requires Address Bytes (devices such as: mx25v8035f) 
        /// </summary>
        private bool _addressBytesInPassulkCommand;

        /// <summary>
        /// </summary>
        /// <param name="api">the algoApi - the access to the FPGA for the algorithm control & data movement</param>
        /// <param name="parms">the driver parameters</param>
        public AlgoMx25X35FClearSpb(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms, bool passwordEnabled = false, bool spblkdnBitInLockRegister = false, bool addressBytesInPassulkCommand = false)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
            _passwordEnabled = passwordEnabled;
            _spblkdnBitInLockRegister = spblkdnBitInLockRegister;
            _addressBytesInPassulkCommand = addressBytesInPassulkCommand;
        }

        #region IRun Members and Properties  ######################

        /// <summary>
        /// Mark as optional
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Define with default name - when running Algo will always display this name
        /// </summary>
        public string Name
        {
            get { return "Clear Device Register"; }
        }

        /// <summary>
        /// Will modify device
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// No Serial portion - FALSE
        /// </summary>
        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Enable/Disable Operation
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Clear Block Protection Register and Dynamic Protection Bits in Individual Block Protection Mode
        /// Send SPB bit to the non-volatile memory cell for each block.
        /// </summary>
        public void Run()
        {   // Check Security Register Bit: 7 = 1 - use Individual Block Protection instead of Block Protection register
            SQspiCommandParameters cmdPars = new SQspiCommandParameters("Read Security Register", 0x2B, 1, 0, 1, 0, 0, 0);
            AlgoApi.spiApiResponse r = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] response);
            if (r.Fail)
            {
                throw new ViperException(ErrorCodes.CantReadDevice, $"Fail to Read Security Register - " + r.ResponseString);
            }

            if ((response[0] & 0x80) == 0x80)
            {
                // Unlock SPBLK (0x00h)
                // Read Lock register (2Dh)
                cmdPars = new SQspiCommandParameters("Read Lock Register", 0x2D, 1, 0, 1, 0, 0, 0);
                // Reads two bytes. Byte 0 holds bits 7 to 0 and byte 1 the upper bits, which are
                // used only in the log line.
                r = _api.ReadDataFifo(cmdPars, 0, 1, 2, out byte[] lockRegister);
                if (r.Fail)
                {
                    throw new ViperException(ErrorCodes.CantReadDevice, $"Fail to Read Lock Register - " + r.ResponseString);
                }

                // (x | 0xFB) == 0xFB holds only when bit 2 of the low lock byte is 0. Password
                // unlock is tried only then and only when password handling is enabled. For
                // example, 0xFB passes and 0xFF does not.
                if (_passwordEnabled && ((lockRegister[0] | 0xFB) == 0xFB))
                {
                    // handle Password Protection Mode (0x04)
                    // - PPMLK is PP path protect lock, batch memory block array area cannot not be protected even password protection mode is chose.
                    // - Followed with PASSULK command to perform the password unlock to valid password, and then the device enters the lock down state. 
                    // - During password unlock state LWW bit is 1 and SPB is writable.
                    Logger.Info($"Password Protection Enable, Lock Register value from device: {lockRegister[1]:X2} {lockRegister[0]:X2}");
                    cmdPars = new SQspiCommandParameters("Password Unlock", _passulkCommand, 1, 0, 1, 0, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                    if (_addressBytesInPassulkCommand)
                    {
                        cmdPars = new SQspiCommandParameters("Password Unlock (PASSULK)", _passulkCommand, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                    }
                    // - mx25l12835 in 64-bit password format, sending in the program data register 8-byte data then do "PASSULK" command to 
                    //   the PASSULK register, the data sent is "MSB first". ex: user password = 0x29400064, shift by register, the first byte 
                    //   send to the register and perform unlock command should be 0x64, 0x00, 0x40, 0x29.
                    // - mx25l3255e in 32-bit password format, sending in the program data resister 4-byte data then do "PASSULK" command to 
                    //   the PASSULK register, the order of are [7:0] in [7(MSB):0(LSB)] order, [15:8], [23:16], [31:24], the last byte should be
                    //   followed by a 4-byte dummy.
                    // - mx25v8035f in 16 - bit password format, sending in the program data register 8 - byte data then do "PASSULK" command to 
                    //   the PASSULK register, non zero data need to be sent to PASSULK register for writing. 
                    //   ex: password = 0x00000047, the first byte send to the register and perform unlock command should be 7f, 00, 00, 00.
                    r = _api.WriteCmdFifoData(cmdPars, 0, ((AlgoMx25X35F)_parms.Ref).Password.Reverse().ToArray(), true, true);
                    if (r.Fail)
                    {
                        throw new ViperException(ErrorCodes.OperationFailed, $"Failed to Send PASSULK Command - Status:0x{r.ResponseValue:X8} - {r.ResponseString}  ");
                    }

                    if (_spblkdnBitInLockRegister)
                    {   // Read the locking register
                        cmdPars = new SQspiCommandParameters("Read Lock Register", 0x2D, 1, 0, 1, 0, 0, 0);
                        r = _api.ReadDataFifo(cmdPars, 0, 1, 2, out response);
                        if (r.Fail)
                        {
                            throw new ViperException(ErrorCodes.CantReadDevice, $"Fail to Read Lock Register - " + r.ResponseString);
                        }

                        // The same OR test checks bit 6. If bit 6 is still 0 after PASSULK, the
                        // unlock is treated as failed.
                        if ((response[0] | 0xBF) == 0xBF)
                        {   // Check the status bits (for MX25U2033 devices)
                            throw new ViperException(ErrorCodes.DeviceProtected, $"The Device is in Password Protection Mode, PASSULK command with the configured password failed to unlock the SPB Lock Bit - Lock Register (7-0) :0x{response[0]:X}");
                        }
                    }
                    else
                    {
                        // Read the locking register
                        cmdPars = new SQspiCommandParameters("Read SPB Lock Register", 0xA7, 1, 0, 1, 0, 0, 0);
                        r = _api.ReadDataFifo(cmdPars, 0, 1, 1, out response);
                        if (r.Fail)
                        {
                            throw new ViperException(ErrorCodes.CantReadDevice, $"Fail to Read SPB Lock Register - " + r.ResponseString);
                        }

                        // An SPB lock register that reads all zero after PASSULK counts as still
                        // locked.
                        if (response[0] == 0x00)
                        {   // Check the status bits
                            throw new ViperException(ErrorCodes.DeviceProtected, $"The Device is in Password Protection Mode, PASSULK command with the configured password failed to unlock the SPB Lock Bit - SPB Lock Register (7-0) :0x{response[0]:X}");
                        }
                    }
                }

                // Bit 6 (SPBLKDN) at 0 is lock-down, and then no unlock commands are sent. In
                // password protection mode (bit 2 at 0) bit 6 reads 0 until the password unlock
                // above, so there it is not taken as lock-down.
                if ((lockRegister[0] & 0x44) == 0x04)
                {
                    throw new ViperException(ErrorCodes.SecurityRegisterBusy, " Unable to Clear Solid Protection Bits - Device is in SPB Lock Down");
                }

                // Gang Unlock
                cmdPars = new SQspiCommandParameters("Gang Unlock", 0x98, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                r = _api.WriteCmdFifoData(cmdPars, 0, new byte[] { }, true, true);
                if (r.Fail)
                {
                    throw new ViperException(ErrorCodes.OperationFailed, $" Failed to clear Dynamic Protection Bits - Status: {r.ResponseValue:X}  ");
                }

                // Clear SPBs
                cmdPars = new SQspiCommandParameters("Clear SPB", 0xE4, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                r = _api.WriteCmdFifoData(cmdPars, 0, new byte[] { }, true, true);
                if (r.Fail)
                {
                    throw new ViperException(ErrorCodes.OperationFailed, $" Failed to clear Solid Protection Bits - Status: {r.ResponseValue:X}  ");
                }
            }
        }

        /// <summary>
        /// Validation options
        /// </summary>
        /// <param name="errors">Errors associate with validation</param>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test method that would be called to simulate device writes in possibly an Emulator.
        /// </summary>
        /// <param name="errors">Errors associate with validation</param>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        #region IOperation Members  ###############################

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return (null);
        }

        /// <summary>
        /// Required from IOperation
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return (null);
        }

        #endregion
    }
}
