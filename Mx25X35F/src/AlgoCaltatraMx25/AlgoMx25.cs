using System.Collections.Generic;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoCaltatraMx25
{
    /// <summary>
    /// Base of the Mx25 family drivers. It holds the FPGA access and the settings that the family's
    /// operations share, the main array region, and the flags of the OTP data in the job that the
    /// OTP protection check reads.
    /// </summary>
    public abstract class AlgoMx25 : BaseAlgo
    {
        public AlgoMx25AlgorithmSettings Parameters { get; set; }

        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }

        public FlashOperationCrc32 FlashCrc32 { get; set; }

        /// <summary>
        /// Bit 0x02 is set when the job has data for the secured OTP area.
        /// </summary>
        public byte OtpDataFlags { get; set; }

        /// <summary>
        /// Status register bits the part's options may set; Init copies it into the settings.
        /// </summary>
        public byte StatusRegisterMask { get; set; }

        /// <summary>
        /// Bits 0x08, 0x10 and 0x20 are set when the job has data for security area 1, 2 or 3
        /// (the lock bits LB1-LB3 of status register 2).
        /// </summary>
        public byte SecurityAreaFlags { get; set; }

        /// <summary>
        /// The status register 3 value of the job, published by the status register operation's
        /// Validate.
        /// </summary>
        public byte StatusReg3 { get; set; }

        /// <summary>
        /// Sets the OTP data flags from the job's memory ranges: a range in an OTP region
        /// (AlgoMx25Otp) sets 0x02. The flags are rebuilt on each call.
        /// </summary>
        public void CheckForOtpData4K(IList<MemoryRange> currentRange)
        {
            OtpDataFlags = 0;
            foreach (MemoryRange memRange in currentRange)
            {
                if (MemoryRegions[memRange.MemoryRegionIndex] is AlgoMx25Otp)
                {
                    OtpDataFlags |= 0x02;
                }
            }
            Logger.Info($" OTP Flag = 0x{OtpDataFlags:X2} ");
        }
    }
}
