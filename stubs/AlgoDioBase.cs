// Stand-in for the programmer host's serial flash driver base (namespaces AlgoDioBase and AlgoDioBase.StdOperations),
// which is not available here. Only the members the drivers use: the driver base class with its part description,
// settings, operation lists and hooks, and the standard operations (power, ID check, main array region).
using System.Collections.ObjectModel;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoDioBase
{
    /// <summary>
    /// Base of every driver. The host sets FpgaApi, calls Init, sets the options, Validate,
    /// ConstructOperationQueue, runs PowerUp, the queue and PowerDown, then CollectDeviceInfo.
    /// </summary>
    public abstract class BaseAlgo
    {
        public static DAIOLogger Logger { get; } = DAIOLogManager.GetCurrentClassLogger();

        public abstract void Init();

        public abstract string CollectDeviceInfo();

        public abstract Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);

        /// <summary>
        /// Adds an error for each invalid option and answers true when it added one.
        /// </summary>
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        #region Part description

        public string Name { get; set; }

        public string Keywords { get; set; }

        public ManufacturerList Manufacturer { get; set; }

        public DriverReleaseStatus ReleaseStatus { get; set; }

        public int AlgoTypeVersion { get; set; }

        public int Version { get; set; }

        public int AlgoFlavor { get; set; }

        public int DeviceId { get; set; }

        public ulong DriverId { get; set; }

        public string MemorySize { get; set; }

        public string DeviceMenuName { get; set; }

        public string PartNamesString { get; set; }

        public IList<string> PartNames { get; set; }

        public string DevicePackage { get; set; }

        public string AdapterListString { get; set; }

        public IList<string> AdapterIds { get; set; }

        public string FootNotes { get; set; }

        public string DriverFeature { get; set; }

        public string[] PinResourceFilter { get; set; }

        public AlgoVersioning AlgoVersioning { get; set; }

        /// <summary>
        /// The 8-byte driver ID: device ID, version, algorithm type version and flavor, high to low.
        /// </summary>
        public ulong CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((ulong)(uint)deviceId << 32) | ((ulong)(ushort)version << 16) | ((ulong)(byte)algoTypeVersion << 8) | (byte)algoFlavor;
        }

        public IList<string> CreateAdapterListFromAdapterString(string adapterList)
        {
            return SplitList(adapterList);
        }

        public IList<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        private static IList<string> SplitList(string list)
        {
            return (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        #endregion

        #region Device parameters

        public byte[] ChipId { get; set; }

        public long PageSize { get; set; }

        public long NumUserPages { get; set; }

        public VoltageLevel IoVoltage { get; set; }

        public ClockFrequency ClockSpeed { get; set; }

        public int InitTimeoutMs { get; set; }

        public int BusyTimeoutMs { get; set; }

        public int EraseTimeoutMs { get; set; }

        public int DutId { get; set; }

        public int DataWidth { get; set; }

        public int DataMode { get; set; }

        public byte BlankState { get; set; } = 0xFF;

        #endregion

        #region Job

        /// <summary>
        /// The FPGA of the socket the driver runs on; set by the host before Init.
        /// </summary>
        public IAlgoApi FpgaApi { get; set; }

        public IList<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        /// <summary>
        /// The job's data, one range for each region that has data; set by the host before Validate.
        /// </summary>
        public IList<MemoryRange> MemoryRanges { get; } = new List<MemoryRange>();

        public JobProcess JobProcessEnum { get; set; }

        public JobBceProcess JobBceProcessEnum { get; set; }

        public IRun PowerUp { get; set; }

        public IRun PowerDown { get; set; }

        public IRun EraseOperation { get; set; }

        public IList<IRun> PreRegionOperations { get; } = new List<IRun>();

        public IList<IRun> PostRegionOperations { get; } = new List<IRun>();

        public IList<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();

        public IList<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        /// <summary>
        /// Validates every enabled operation of the four lists, in order; true when one added an error.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, IList<IRun> pre, IList<IRun> pre2, IList<IRun> post, IList<IRun> post2)
        {
            bool failed = false;
            foreach (IRun operation in pre.Concat(pre2).Concat(post).Concat(post2).Where(operation => operation.Enabled))
            {
                failed |= operation.Validate(errors);
            }
            return failed;
        }

        #endregion
    }
}

namespace AlgoDioBase.StdOperations
{
    /// <summary>
    /// What the standard operations share: enabled, optional, nothing to validate or exchange.
    /// </summary>
    [Serializable]
    public abstract class StdOperation : IRun
    {
        protected StdOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters)
        {
            Api = api;
            Parameters = parameters;
        }

        protected IAlgoFpgaV04 Api { get; }

        protected StdSpiAlgorithmSettings Parameters { get; }

        public abstract string Name { get; }

        public abstract bool ModifiesDevice { get; }

        public abstract void Run();

        public bool Optional => false;

        public bool RunSerial => false;

        public bool Enabled { get; set; } = true;

        public bool Validate(Collection<DriverValidationError> errors) => false;

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }

    [Serializable]
    public class PowerUpOperation : StdOperation
    {
        public PowerUpOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Power Up";

        public override bool ModifiesDevice => false;

        public override void Run()
        {
            spiApiResponse response = Api.SetDeviceSupply(true, Parameters.IoVoltage);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceWriteError, "Power up failed - " + response.ResponseString);
            }
        }
    }

    [Serializable]
    public class PowerDownOperation : StdOperation
    {
        public PowerDownOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Power Down";

        public override bool ModifiesDevice => false;

        public override void Run()
        {
            Api.SetDeviceSupply(false, Parameters.IoVoltage);
        }
    }

    /// <summary>
    /// Reads the JEDEC ID (0x9F) and stops the job when it is not the part's ChipId.
    /// </summary>
    [Serializable]
    public class IdCheckOperation : StdOperation
    {
        public IdCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Device ID Check";

        public override bool ModifiesDevice => false;

        public override void Run()
        {
            var readId = new SQspiCommandParameters("Read Identification", 0x9F, 1, 0, 1, 0, 0, 0);
            spiApiResponse response = Api.ReadDataFifo(readId, 0, 1, Parameters.ChipId.Length, out byte[] id);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.IdCheckError, "Fail to Read Device ID - " + response.ResponseString);
            }
            if (!id.SequenceEqual(Parameters.ChipId))
            {
                throw new ViperException(ErrorCodes.IdCheckError,
                    $"Device ID mismatch - {Api.CreateStringFromBuffer("Expected: ", Parameters.ChipId)} - {Api.CreateStringFromBuffer("Actual: ", id)}");
            }
        }
    }

    /// <summary>
    /// The main array: numUserPages pages, one page a slice, with program, verify, read and blank
    /// check operations.
    /// </summary>
    public class FlashOperationCrc32 : MemoryRegionV4
    {
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters,
                                   SQspiCommandParameters readDual, SQspiCommandParameters readQuad, SQspiCommandParameters pageProgram)
            : base(name, numUserPages, parameters.PageSize, 0, 0xFF, parameters.PageSize, false, 0, regionFeature)
        {
            Operations.Add(new FlashProgramOperation(api, parameters, pageProgram));
            Operations.Add(new FlashVerifyOperation(api, parameters, readDual, ErrorCodes.VERIFY_ERROR));
            Operations.Add(new FlashReadOperation(api, parameters, readQuad));
            BlankCheckOperation.Add(new FlashBlankCheckOperation(api, parameters, readDual));
        }

        /// <summary>
        /// A main array read with one read command for verify, read and blank check.
        /// </summary>
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters,
                                   SQspiCommandParameters read, SQspiCommandParameters pageProgram)
            : this(name, numUserPages, regionFeature, api, parameters, read, read, pageProgram)
        {
        }
    }

    [Serializable]
    public abstract class FlashDataOperation : IOperation
    {
        protected FlashDataOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command)
        {
            Api = api;
            Parameters = parameters;
            Command = command;
            SliceSize = parameters.PageSize;
        }

        protected IAlgoFpgaV04 Api { get; }

        protected StdSpiAlgorithmSettings Parameters { get; }

        protected SQspiCommandParameters Command { get; }

        public abstract string Name { get; }

        public abstract bool ModifiesDevice { get; }

        public bool Optional => false;

        public bool Enabled { get; set; } = true;

        public long SliceSize { get; set; }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange()
        {
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;

        /// <summary>
        /// Waits for the FPGA to finish the slice and throws code when it failed.
        /// </summary>
        protected void EndSlice(IMultiSlice slice, ErrorCodes code)
        {
            spiApiResponse response = Api.EndVerifyData(Parameters.BusyTimeoutMs);
            if (response.Fail)
            {
                throw new ViperException(code, $"{Name} - Page: 0x{slice.SliceOffset:X} - {response.ResponseString}");
            }
        }
    }

    [Serializable]
    public class FlashProgramOperation : FlashDataOperation, IConsumeData
    {
        public FlashProgramOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters pageProgram) : base(api, parameters, pageProgram)
        {
        }

        public override string Name => "Program";

        public override bool ModifiesDevice => true;

        public void BeginWrite(IMultiSlice slice)
        {
            Api.BeginWriteData(Command, slice.NumberOfSlices, Parameters.PageSize, slice.SliceOffset, Parameters.PageSize);
        }

        public void EndWrite(IMultiSlice slice)
        {
            EndSlice(slice, ErrorCodes.SPI_WRITE_ERROR);
        }
    }

    /// <summary>
    /// Compares the array with the slices streamed to the FPGA.
    /// </summary>
    [Serializable]
    public class FlashVerifyOperation : FlashDataOperation, IConsumeDataV3
    {
        private readonly ErrorCodes _mismatchCode;

        public FlashVerifyOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters read, ErrorCodes mismatchCode) : base(api, parameters, read)
        {
            _mismatchCode = mismatchCode;
        }

        public override string Name => "Verify";

        public override bool ModifiesDevice => false;

        public void BeginWrite(IMultiSlice slice)
        {
            Api.BeginVerifyData(Command, slice.NumberOfSlices, Parameters.PageSize, SliceSize, slice.SliceOffset, Parameters.PageSize);
        }

        public void EndWrite(IMultiSlice slice)
        {
            EndSlice(slice, _mismatchCode);
        }

        public void EndRange(int[] rangeCrcs)
        {
        }
    }

    [Serializable]
    public class FlashBlankCheckOperation : FlashVerifyOperation, IRepeatDataV3
    {
        public FlashBlankCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters read) : base(api, parameters, read, ErrorCodes.BlankCheckFailed)
        {
            RepeatData = new byte[] { parameters.BlankState };
            RepeatLength = RepeatData.Length;
        }

        public override string Name => "Blank Check";

        public long RepeatLength { get; set; }

        public byte[] RepeatData { get; set; }
    }

    [Serializable]
    public class FlashReadOperation : FlashDataOperation, IProduceData
    {
        public FlashReadOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters read) : base(api, parameters, read)
        {
        }

        public override string Name => "Read";

        public override bool ModifiesDevice => false;

        public void Read(IMultiSlice dataSlice)
        {
            spiApiResponse response = Api.ReadData(Command, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)SliceSize, (uint)Parameters.PageSize, dataSlice.Data, (uint)Parameters.BusyTimeoutMs);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceReadError, $"{Name} - Page: 0x{dataSlice.SliceOffset:X} - {response.ResponseString}");
            }
        }
    }
}
