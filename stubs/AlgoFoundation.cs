// Stand-in for the programmer host's algorithm foundation (namespace AlgoFoundation), which is not available here.
// Only the members the drivers use: the error codes, the job operation, the part description enums, the versioning
// record and the settings every operation of a serial flash driver reads.

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        BadArguments,
        BlankCheckFailed,
        BlankOperationFail,
        CantReadDevice,
        DeviceCommunication,
        DEVICE_LOCKED,
        AlgoAlreadyInitialized,
        AlgoProgrammingFailed,
        AlgoVerificationFailed,
        AlgoVerificationMismatch,
        DEVICE_COMMUNICATION_FAIL,
        DEVICE_NOT_RESPONDING,
        DeviceConfigError,
        DeviceProtected,
        DeviceReadError,
        DeviceVerificationFailed,
        DeviceWriteError,
        DevOperationFail,
        EraseFailed,
        DIO_COMMAND_FAIL,
        ERR_EEPROM_READ_FAILED,
        ERR_EEPROM_WRITE_FAILED,
        ERR_ERASE_FAILED,
        ERR_SPI_READ_ERROR,
        FPGADataLengthMismatch,
        FatalAlgoError,
        FileNotLoaded,
        FunctionInvalidParameters,
        I2cErrInCommandFifoExecution,
        IdCheckError,
        ILLEGAL_ARGUMENT,
        InternalException,
        InvalidArgument,
        InvalidConfigurationRegisterUsableBits,
        InvalidRequest,
        InvalidData,
        InvalidSettings,
        LockLockFailed,
        LockVerifyFailed,
        MODIFY_LOCKED_VALUE,
        NOT_DEFINED,
        OperationFailed,
        PreconditionInvalidParameterOnlyOne,
        READ_FAIL,
        InvalidParameter,
        NotSupported,
        PROGRAM_COMPLETE_FAILURE,
        READ_DATA_COMMAND_ERROR,
        ReadError,
        ReadFail,
        RESOURCES,
        RegisterVerifyFailure,
        RegisterWriteFailure,
        SecurityRegisterBusy,
        SerialReadFPGADefaultError,
        SEND_DATA_COMMAND_ERROR,
        SPI_WRITE_ERROR,
        SPIAlgo_RegisterReadFailed,
        SPIAlgo_RegisterWriteFailed,
        StandardInitError,
        SPIError,
        TestFailure,
        ValidationError,
        VERIFY_ERROR,
        WARNING_CONSTRUCT_OQ_NO_ENABLED_REGION,
        VendorOperationFail,
        VerifyFailed,
        VerifyOperationFail,
        WRITE_FAIL,
        StandardAlgorithmFailExecute,
        StandardAlgorithmFailToResetDevice,
        StandardAlgorithmFailVerifyCommonPostMfg,
        StandardAlgorithmFailVerifyPassword,
        VerificationFailure,
        VerifyError,
        WAFER_INSERTION_ERROR,
    }

    public enum AlgoErrors
    {
        InvalidArgument,
    }

    /// <summary>
    /// What the register operations do in the job the driver queued: write and verify, verify only,
    /// or read back.
    /// </summary>
    public enum JobOperation
    {
        Program,
        Verify,
        Read,
    }

    public enum ManufacturerList
    {
        Macronix,
    }

    public enum VoltageLevel
    {
        Level_1_8V,
        Default_1P8_Volts,
        OneEightZero,
        V1_8,
        V3_3,
        Viper3Point3,
        PS_3_3_V,
        V3_300,
        LEVEL_1_8V,
        HV33,
        V3v3,
        VOLTAGE_3_3_V,
        Voltage33,
    }

    public enum ClockFrequency
    {
        ClockFrequency_65Mhz,
        Clk12MHz,
        CLOCK_50MHZ,
        F133_3MHz,
        FourtyFiveMHz,
        Frequency_100_MHz,
        Viper31Point25MHz,
        Clock_12_50,
        MHz12_5,
        CLOCK_66_MHZ,
        SpiClock9000K,
        F40MHz,
        FREQUENCY_8_MHZ,
        MHZ_94,
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string algoVersion)
        {
            AlgoVersion = algoVersion;
        }

        public string AlgoVersion { get; }
    }

    /// <summary>
    /// Settings of a serial flash driver that its operations share.
    /// </summary>
    [Serializable]
    public class StdSpiAlgorithmSettings
    {
        public int DutId { get; set; }

        public long PageSize { get; set; }

        public long OtpPageSize { get; set; }

        public long NumUserPages { get; set; }

        public ClockFrequency ClockSpeed { get; set; }

        public int DataWidth { get; set; }

        public int DataMode { get; set; }

        public VoltageLevel IoVoltage { get; set; }

        public int InitTimeoutMs { get; set; }

        public int BusyTimeoutMs { get; set; }

        public int EraseTimeoutMs { get; set; }

        public byte[] ChipId { get; set; }

        public byte BlankState { get; set; }

        public JobOperation JobOperation { get; set; }
    }
}
