using System;
using AlgoFoundation;

namespace AlgoCaltatraMx25
{
    /// <summary>
    /// Settings of an Mx25 family job that its operations share: the register masks, the status
    /// value the options ask for, and the flags of the part.
    /// </summary>
    [Serializable]
    public class AlgoMx25AlgorithmSettings : StdSpiAlgorithmSettings
    {
        /// <summary>
        /// Start of an OTP region in the secured OTP area, in 256-byte units (the otpBase of AlgoMx25Otp).
        /// </summary>
        public enum Regions : uint
        {
            FactoryOtp = 2,
        }

        /// <summary>
        /// The driver the settings belong to; operations read the driver's own options through it.
        /// </summary>
        public AlgoMx25 Ref;

        public AlgoMx25AlgorithmSettings(AlgoMx25 classRef)
        {
            Ref = classRef;
        }

        /// <summary>
        /// Status register bits the options may set.
        /// </summary>
        public byte StatusRegisterMask { get; set; }

        /// <summary>
        /// Configuration register bits the options may set.
        /// </summary>
        public byte ConfigurationRegisterMask { get; set; }

        /// <summary>
        /// Security register bits the security operations compare.
        /// </summary>
        public byte SecurityRegisterMask { get; set; }

        /// <summary>
        /// True when the part takes the WREN2 command (factory mode).
        /// </summary>
        public bool Wren2CommandEnabled { get; set; }

        /// <summary>
        /// The status register value of the job, published by the status operation's Validate.
        /// </summary>
        public byte StatusRegisterValue { get; set; }

        /// <summary>
        /// True to erase with one chip erase instead of 64 KB blocks.
        /// </summary>
        public bool DoChipErase { get; set; }

        /// <summary>
        /// Status register 1-4 bits the options may set, one mask a register.
        /// </summary>
        public byte[] StatusRegisterMask4 { get; set; }

        /// <summary>
        /// True when the erase also erases the unlocked security areas.
        /// </summary>
        public bool SecurityAreaErasable { get; set; }

        /// <summary>
        /// Configuration register 2 bits the options may set.
        /// </summary>
        public byte ConfigurationRegister2Mask { get; set; }

        /// <summary>
        /// Lock register bits the options may set.
        /// </summary>
        public byte LockRegisterMask { get; set; }

        /// <summary>
        /// Fast boot register bits the options may set.
        /// </summary>
        public byte[] FastBootRegisterMask { get; set; }

        /// <summary>
        /// The device's unique ID, as a job read it.
        /// </summary>
        public byte[] UniqueId { get; set; }
    }
}
