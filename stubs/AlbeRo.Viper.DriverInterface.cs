// Stand-in for the programmer host's driver interface (namespaces AlbeRo.Viper.DriverInterface.Driver, .Settings and .Algo), which
// is not available here. Only the members the drivers and the host's part use: the operation interfaces, the queue entry,
// the flow and job enums, the validation error, the memory range and the option attributes; and the job status codes.
using System.Collections.ObjectModel;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }

        public string Message { get; }
    }

    /// <summary>
    /// What every operation of a driver has. Validate and Test answer true when they added an error.
    /// </summary>
    public interface IOperation
    {
        string Name { get; }

        bool Optional { get; }

        bool ModifiesDevice { get; }

        bool Enabled { get; set; }

        bool Validate(Collection<DriverValidationError> errors);

        bool Test(Collection<DriverValidationError> errors);

        string Get(string msg);

        string Put(string cmd);
    }

    /// <summary>
    /// An operation the host runs as a whole (pre and post operations, erase, power).
    /// </summary>
    public interface IRun : IOperation
    {
        bool RunSerial { get; }

        void Run();

        byte[] GetData(byte[] dat);

        byte[] PutData(byte[] dat);
    }

    /// <summary>
    /// A run of slices of a region's data. SliceOffset counts slices from the start of the region.
    /// </summary>
    public interface IMultiSlice
    {
        long NumberOfSlices { get; }

        long SliceOffset { get; }

        long Length { get; }

        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// A region operation that takes the job's data: the host streams each slice to the FPGA, then
    /// calls BeginWrite and EndWrite with it.
    /// </summary>
    public interface IConsumeData : IOperation
    {
        long SliceSize { get; }

        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);

        void EndRange();
    }

    public interface IConsumeDataV3 : IConsumeData
    {
        void EndRange(int[] rangeCrcs);
    }

    /// <summary>
    /// A region operation that reads the device into the slices the host hands it.
    /// </summary>
    public interface IProduceData : IOperation
    {
        long SliceSize { get; set; }

        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void Read(IMultiSlice dataSlice);

        void EndRange();
    }

    /// <summary>
    /// A data consumer whose data is RepeatData repeated (a blank check).
    /// </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; set; }

        byte[] RepeatData { get; set; }
    }

    public enum DriverOperationType
    {
        /// <summary>runs the entry's IRun (pre and post operations)</summary>
        Pre,
        /// <summary>region check before the erase</summary>
        BlankCheck,
        /// <summary>runs the erase operation</summary>
        Erase,
        /// <summary>region check after the erase</summary>
        EraseVerify,
        /// <summary>writes the regions' data</summary>
        Program,
        /// <summary>compares the regions with the data</summary>
        Verify,
    }

    /// <summary>
    /// One entry of a driver's job queue: an operation to run, or a region step on the listed regions.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IOperation op, int[] regions = null)
        {
            Type = type;
            Operation = op;
            Regions = regions;
        }

        public DriverOperationType Type { get; }

        public IOperation Operation { get; }

        public int[] Regions { get; }
    }

    public enum ExecutionFlowType
    {
        /// <summary>the program path</summary>
        Unit,
        /// <summary>a region step on the enabled regions only</summary>
        Software,
    }

    public enum DriverReleaseStatus
    {
        Release,
        PUB,
        DRG,
        Stable,
        PROD,
        Alpha,
        Beta,
        Production,
        Released,
        Supported,
    }

    /// <summary>
    /// JobProcessEnum: program with verify, or verify only.
    /// </summary>
    public enum JobProcess
    {
        Program = 0,
        Verify = 1,
    }

    /// <summary>
    /// JobBceProcessEnum: which of blank check, erase and erase verify the program path queues.
    /// </summary>
    public enum JobBceProcess
    {
        Erase = 1,
        BlankCheck = 2,
        BlankCheckErase = 3,
        BlankCheckEraseBlankCheck = 4,
    }

    /// <summary>
    /// Data of the job in one memory region.
    /// </summary>
    public class MemoryRange
    {
        public MemoryRange(int memoryRegionIndex)
        {
            MemoryRegionIndex = memoryRegionIndex;
        }

        public int MemoryRegionIndex { get; }

        /// <summary>
        /// The parts of the region the job's data covers.
        /// </summary>
        public IList<MemorySubRange> SubRangeIndexes { get; } = new List<MemorySubRange>();
    }

    /// <summary>
    /// A part of a memory range: ByteLength bytes from FullStartByteOffset of the region.
    /// </summary>
    public class MemorySubRange
    {
        public MemorySubRange(long fullStartByteOffset, long byteLength)
        {
            FullStartByteOffset = fullStartByteOffset;
            ByteLength = byteLength;
        }

        public long FullStartByteOffset { get; }

        public long ByteLength { get; }
    }

    public enum ConfigurationAccess
    {
        All,
        CompileTime,
        Hidable,
        DisabledInValidation,
        Mutable,
        ReadOnly,
        Admin,
        ReadVisibleWrite,
        ReadWrite,
        RunTime,
        SessionOperator,
        Show_ReadOnly_PermLocked_Hex,
        Special,
    }

    public enum ConfigurationPresentation
    {
        Default,
        CheckBox,
        Checkbox,
        Dropdown,
        Enumeration,
        EnumValuesByDescription,
        FieldInline,
        FormatedString,
        Hex,
        HexadecimalSpaced,
        HexadecimalValue,
        HexString,
        ListBox,
        NoDisplay,
        NotProvisioned,
        PartNumberHexBinary,
        PatternArray,
        HexList,
        TextBox,
    }

    public enum Condition
    {
        DependentNotConditional,
        Equal,
        Not_Equal,
    }

    /// <summary>
    /// Marks a property as an option the user sets; Name is what the host shows.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name)
        {
            Name = name;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string helpInfo = null, ConfigurationPresentation presentation = ConfigurationPresentation.Default)
        {
            Name = name;
            Access = access;
            Help = helpInfo;
            Presentation = presentation;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string helpInfo, string description, ConfigurationPresentation presentation)
            : this(name, access, helpInfo, presentation)
        {
            Description = description;
        }

        public ConfigurableAttribute(string name, ConfigurationPresentation presentation, ConfigurationAccess access = ConfigurationAccess.CompileTime)
        {
            Name = name;
            Presentation = presentation;
            Access = access;
        }

        public string Name { get; }

        public ConfigurationAccess Access { get; set; }

        public ConfigurationPresentation Presentation { get; set; }

        public string Description { get; set; }

        public string Help { get; set; }

        public object[] PossibleValues { get; set; }

        public object DefaultValue { get; set; }

        public int SortOrder { get; set; }
    }

    /// <summary>
    /// Shows an option only when the option named dependsOn meets the condition.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string dependsOn, Condition condition, bool value)
        {
            DependsOn = dependsOn;
            Condition = condition;
            Value = value;
        }

        public string DependsOn { get; }

        public Condition Condition { get; }

        public bool Value { get; }
    }

    /// <summary>
    /// Names a driver's memory region property as the job file and the host call it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string regionName)
        {
            RegionName = regionName;
        }

        public string RegionName { get; }
    }
}

namespace AlbeRo.Viper.DriverInterface.Settings
{
    /// <summary>
    /// The parts of a job's data a driver flags (its OTP data flags): data for the lock-down secured
    /// OTP area, data for the factory OTP area.
    /// </summary>
    public enum DataPortion : byte
    {
        LockDown = 0x02,
        Factory = 0x04,
    }
}

namespace AlbeRo.Viper.DriverInterface.Algo
{
    /// <summary>
    /// Codes of the job's warnings.
    /// </summary>
    public enum JobStatus
    {
        WARNING_BLANK_CHECK_ERASE_SELECTED = 200,
    }
}
