#define MX25L25672FMI10G

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

// A single Mx25X35F support driver may support many different variants of a device depending on the tools and packages that are supported.
// Use these compiler switches to control which attributes and settings the driver will use.

namespace Mx25X35F.AlgoMx25X72F
{
    public class AlgoMx25X72F : AlgoMx25X35F
    {
#if MX25L25672FMI10G
        public bool LockRegisterEnabled;
#endif
        public AlgoMx25X72F()
        {
#if MX25L25672FMI10G
            {
                Name = "Macronix Support";
                Keywords = "Serial Flash Memory";
                ReleaseStatus = DriverReleaseStatus.Release;
                Manufacturer = ManufacturerList.Macronix;
                AlgoTypeVersion = 1;
                Version = 2;
                AlgoFlavor = 0;
                DeviceId = 0xC14E;                  // From device datasheet
                MemorySize = "256-Mbit";            // From device datasheet
                DeviceMenuName = "MX25L25672FMI-10G";
                PartNamesString = "MX25L25672FMI-10G";
                DevicePackage = "SO16";
                AdapterListString = "130106,330106";

                ChipId = new byte[] { 0xC2, 0x20, 0x19 };   // From device datasheet (ID Values) {Manufacturer Id, Device Id Byte 1, Device Id Byte 2}
                PageSize = 256;                             // From device datasheet
                NumUserPages = 131072;                      // From device datasheet (block erase size)
                FactoryEnabledQeBit = true;
                LockRegisterEnabled = true;
                SrwpBitEnabled = false;
                IoVoltage = VoltageLevel.Viper3Point3;      // VIPER operating voltage
                Wren2CommandEnabled = true;

                // Include the extra signals needed by this algo
                PinResourceFilter = new string[]
                {
                    "EX1&SKIP", // ~HOLD or ~RESET
                    "EX9", // ~WP
                    "EX10", // SIO3
                    "EX11", // SO
                    "EX12", // SI
                    "EX17&SKIP", // Q
                    "EX18&SKIP" // IO7
                };
            }
#endif
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // VIPER timings
            ClockSpeed = ClockFrequency.Viper31Point25MHz;  // A conservative VIPER operating clock frequency
            InitTimeoutMs = 3000;                           // From device datasheet, device command spec (3 seconds maximum chip erase time (<=256-Mbit))
            BusyTimeoutMs = 500;                            // From device datasheet, device command spec (0.5 seconds maximum WRSR)

            FootNotes =
@"Register definition:
Status Register 1: B7 - B0
  Bit        Name                              Settings:";
            if (SrwpBitEnabled)
            {
                FootNotes +=
@"
   7         Status Register Write Protect     0: Disabled(Default), 1: Enabled";
            }
            if (FactoryEnabledQeBit)
            {
                FootNotes +=
@"
   6         Quad Enable                       1: Enabled (default) (cannot be changed)";
            }
            else
            {
                FootNotes +=
@"
   6         Quad Enable                       0: Disabled, 1: Enabled";
            }

            FootNotes +=
@"
  5-2        Block Protection Bits[3:0]        See Protected Area table

Configuration Register: B7 - B0
  Bit        Name                              Settings:
   3         TB (top/bottom select)(OTP)       0: Top protect(default), 1: Bottom protect (OTP)

Security Register: B7 - B0
  Bit        Name                              Settings:
   7         Write Protection Select           0: Block(Default) 1: Sector (OTP) 
   1         Lock-down Secured OTP             0: Unlocked 1: Locked (OTP)";
#if MX25L25672FMI10G
            if (LockRegisterEnabled)
            {
                FootNotes +=
    @"

Lock Register: B15 - B0
  Bit        Name                              Settings:
   6         Solid Protection Bit Lock Down    1: SPB unlocked (Default) 0: SPB Locked (OTP)";
            }
#endif
            if (Wren2CommandEnabled)
            {
                DriverFeature = "Factory Mode Support";
                FootNotes +=
@"

This Version does support Factory Mode - Enhanced performance on programming and erase.";
            }
            else
            {
                DriverFeature = "Standard Support";
            }

            long spbRegisterCount = AlgoMx25X35FSecuritySettings.SpbRegistersCount(PageSize * NumUserPages);
            FootNotes +=
@"

WPSEL:
    When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.
    The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1.
    The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value.

Sector Protection Mode:
    An SPB register is assigned to each 4KB sector in the bottom and top 64KB of memory and to each 64KB block in the remaining memory.
    Setting the SPB register of a sector/block to 0xFF will protect the data in that sector/block from modification.";
            FootNotes += "\r\n    This device has " + spbRegisterCount + " SPB registers, indexed 0 - " + (spbRegisterCount-1);
            FootNotes +=
@"

    To set a single SPB register, enter its index
    Example: To set SPB at index 13, enter 13

    To set a range of SPB registers, separate the low and high register indexes with a hyphen
    Example: To set SPBs at indexes 3 - 17, enter 3-17

    To specify multiple indexes or ranges, separate the indexes or ranges with a comma
    Example: To set SPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            FootNotes +=
@"

Additional Notes: 
    4k Customer OTP Area:
        - May be locked by the customer (Lock-Down secured OTP bit in the security register)
    4k Factory OTP Area:
        - May only be locked by the factory
        - May contain unique identifiers placed by the factory";

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        [MemoryRegion("Customer OTP")]      // Specify the start address in the algo init to support unexpected memory maps
        public AlgoMx25Otp Otp { get; set; }

        [MemoryRegion("Factory OTP")]      // Specify the start address in the algo init to support unexpected memory maps
        public AlgoMx25Otp FactoryOtp { get; set; }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            #region V04 Algo Code
            var spiCommandParametersFastRead2 = new SQspiCommandParameters("Fast Read Dual", Convert.ToUInt32(CommandSetMx25X35F.FastReadDual), 1, 1, 2, 3, 0, 8);
            var spiCommandParametersFastRead4 = new SQspiCommandParameters("Fast Read Quad", Convert.ToUInt32(CommandSetMx25X35F.FastReadQuad), 1, 1, 4, 3, 0, 8);
            var spiCommandParametersPageProgram = new SQspiCommandParameters("Page Programming Quad", Convert.ToUInt32(CommandSetMx25X35F.QuadPageprogram), 1, 4, 4, 3, 0, 0, 0x05, 0x06, 0xFC, 0x00, 0xFF);  // Erase bit is cleared on some write commands

            // Device specific command handling, 256Mbit part supports 4byte addressing. Use special case
            if (NumUserPages > 65536)
            {
                spiCommandParametersFastRead2 = new SQspiCommandParameters("Read Dual", Convert.ToUInt32(CommandSetMx25X35F.ReadDual), 1, 1, 2, 4, 0, 8);    // Special address length
                spiCommandParametersFastRead4 = new SQspiCommandParameters("Read Quad", Convert.ToUInt32(CommandSetMx25X35F.ReadQuad), 1, 1, 4, 4, 0, 8);     // Special address length
                spiCommandParametersPageProgram = new SQspiCommandParameters("Page Programming Quad", Convert.ToUInt32(CommandSetMx25X35F.QuadPageprogram4byteAddress), 1, 4, 4, 4, 0, 0, 0x05, 0x06, 0xFC, 0x00, 0xFF);  // Erase bit is cleared on some write commands
            }

            var parameters = new AlgoMx25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = 256,                                      // From device datasheet
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,                          // From device datasheet, device command spec (3 seconds maximum chip erase time (<=256-Mbit))
                BusyTimeoutMs = BusyTimeoutMs,                          // From device datasheet, device command spec (0.5 seconds maximum WRSR)
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                StatusRegisterMask = (byte) (SrwpBitEnabled ? 0xFC : 0x7C),
                ConfigurationRegisterMask = 0x08,                       // only the top bottom bit of configuration is normally updated
                SecurityRegisterMask = 0x82,                            // only the write protect select bit and lockdown security bit of security register is normally updated
                Wren2CommandEnabled = Wren2CommandEnabled,
            };
            Parameters = parameters;

            IDictionary<string, string> extendedParameters = new Dictionary<string, string>();

            
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, extendedParameters, FpgaApiV04, parameters, spiCommandParametersFastRead2, spiCommandParametersFastRead4, spiCommandParametersPageProgram);
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> otpParameters = new Dictionary<string, string>();
            Otp = new AlgoMx25Otp("4k Customer OTP Area", 2, otpParameters, this.FpgaApiV04, parameters, spiCommandParametersFastRead2, spiCommandParametersPageProgram);
            MemoryRegions.Add(Otp);

            FactoryOtp = new AlgoMx25Otp("4k Factory OTP Area", 2, otpParameters, this.FpgaApiV04, parameters, spiCommandParametersFastRead2, spiCommandParametersPageProgram, (uint)AlgoMx25AlgorithmSettings.Regions.FactoryOtp);
            MemoryRegions.Add(FactoryOtp);

            #endregion

            PowerUp = new PowerUpOperation(FpgaApiV04, parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, parameters);

            #region Register operations with the operation queue mechanism.
            
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, parameters));
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, parameters));
            PreRegionOperations.Add(new AlgoMx25X35FClearSpb(FpgaApiV04, parameters, false, false, false));
            PreRegionOperations.Add(new AlgoMx25X35FClearStatusAndConfig(FpgaApiV04, parameters, 0x40, 0x00));

            PostRegionOperations.Add(new AlgoMx25X35FStatusAndConfig(FpgaApiV04, parameters, (byte)(FactoryEnabledQeBit ? 0x40 : 0x00), 0x00));
            PostRegionOperations.Add(new AlgoMx25X35FSecuritySettings(FpgaApiV04, parameters));
#if MX25L25672FMI10G
            if (LockRegisterEnabled)
            {
                PostRegionOperations.Add(new AlgoMx25X35FLockRegister(FpgaApiV04, parameters));
            }
#endif
            #endregion

            EraseOperation = new AlgoMx25X35FErase(FpgaApiV04, parameters);
        }

        public override string CollectDeviceInfo()
        {
            var regionBce = new { };
            var statusFlags = new { };
            
            var deviceInfo = new { Version = 1, RegionBce = regionBce, StatusFlags = statusFlags };

            return JsonConvert.SerializeObject(deviceInfo);

        }

        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operationQueue = new Queue<DriverOperation>();

            int intJob = Convert.ToInt32(JobProcessEnum);

            switch (type)
            {
                case ExecutionFlowType.Unit:
                    Parameters.JobOperation = intJob == (int)JobProcess.Program ? JobOperation.Program : JobOperation.Verify;

#region Operations that occur before enabled regions:
                    // all the jobs want the first command
                    operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Pre, op: PreRegionOperations[0], null));
                    if (Parameters.JobOperation == JobOperation.Program)
                    {
                        operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Pre, op: PreRegionOperations[1], null));
                        operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Pre, op: PreRegionOperations[2], null));
                        operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Pre, op: PreRegionOperations[3], null));
                    }

                    int intBce = Convert.ToInt32(JobBceProcessEnum);

                    // only the full platform wants to erase all regions
                    if (intBce == (int)JobBceProcess.BlankCheckEraseBlankCheck)
                    {
                        operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.BlankCheck, op: null, enabledRegions));
                    }

                    // handle the erase command
                    if (intBce == (int)JobBceProcess.BlankCheckEraseBlankCheck | intBce == (int)JobBceProcess.BlankCheckErase | intBce == (int)JobBceProcess.Erase)
                    {
                        operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Erase, op: this.EraseOperation, null));
                    }
                    // for all programming operations, verify the erased state
                    if (intBce == (int)JobBceProcess.BlankCheckEraseBlankCheck | intBce == (int)JobBceProcess.BlankCheckErase |
                        intBce == (int)JobBceProcess.BlankCheck)
                    {
                        operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.EraseVerify, op: null, enabledRegions));
                    }
#endregion
                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        switch (intJob)
                        {
                            case (int)JobProcess.Program: // Program (Erase, Program, Verify)
                                operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Program, op: null, enabledRegions));
                                operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Verify, op: null, enabledRegions));
                                break;
                            case (int)JobProcess.Verify: // Verify (No Erase, Verify)
                                operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Verify, op: null, enabledRegions));
                                break;
                        }
                    }
                    break;
                case ExecutionFlowType.Software:
                    Parameters.JobOperation = JobOperation.Read;

                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Verify, op: null, enabledRegions));
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.PreconditionInvalidParameterOnlyOne, "ConstructOperationQueue has been called without a region enabled.");
                    }
                    break;
            }

            #region Post-enabled regions operations - to go after everything else
            // Region specific operations

            foreach (var postRegionOperation in PostRegionOperations)
            {
                operationQueue.Enqueue(new DriverOperation(type: DriverOperationType.Pre, op: postRegionOperation, null));
            }
            #endregion
            return operationQueue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            CheckForOtpData(MemoryRanges);

            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        #region Configurations Validations 

        public void CheckForOtpData(IList<MemoryRange> currentRange)
        {
            OtpDataFlags = 0;

            foreach (MemoryRange memRange in currentRange)
            {
                if (memRange.MemoryRegionIndex == 1)
                { // customer OTP
                    OtpDataFlags |= 0x02;
                }
                if (memRange.MemoryRegionIndex == 2)
                { // factory OTP
                    OtpDataFlags |= 0x04;
                }
            }
            BaseAlgo.Logger.Info($" OTP Flag = 0x{OtpDataFlags:X2} ");
        }
        #endregion
    }
}
