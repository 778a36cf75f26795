// The host's part for the drivers, as the programmer host does it: creates a driver by its class name, sets its options,
// validates it, builds its job queue and runs the queue against the FPGA stand-in, then prints the device info, the
// chip's registers and the first bytes of each region.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoDioBase;
using ViperExceptions;

namespace HostExample;

/// <summary>
/// What one job did.
/// </summary>
public class HostRun
{
    /// <summary>
    /// The driver instance created from the class name in args[0].
    /// </summary>
    public BaseAlgo Driver { get; set; }

    /// <summary>
    /// The FPGA the job ran on, either passed in by the caller or created for the driver.
    /// </summary>
    public AlgoFpgaApiv04 Fpga { get; set; }

    /// <summary>
    /// Filled by driver.Validate and printed whether or not validation failed.
    /// </summary>
    public Collection<DriverValidationError> Errors { get; } = new();

    /// <summary>
    /// Holds the value Validate returned; when it is true, no queue was built or run.
    /// </summary>
    public bool ValidationFailed { get; set; }

    public List<DriverOperation> Queue { get; } = new();

    /// <summary>
    /// The steps that passed, in order: operation names, or the region step and region index.
    /// </summary>
    public List<string> Steps { get; } = new();

    /// <summary>
    /// The ViperException that stopped the queue; it stays null when every step passed.
    /// </summary>
    public ViperException Failure { get; set; }

    public string DeviceInfo { get; set; }

    /// <summary>
    /// Any exception from CollectDeviceInfo; it is kept apart from Failure, so Passed ignores it.
    /// </summary>
    public Exception DeviceInfoFailure { get; set; }

    /// <summary>
    /// The chip's registers and the first bytes of each region, as the job left them.
    /// </summary>
    public List<string> ChipDump { get; } = new();

    /// <summary>
    /// Device info failures do not count here; only validation and queued steps do.
    /// </summary>
    public bool Passed => !ValidationFailed && Failure == null;
}

public static class HostRunner
{
    public const string Usage =
        "usage: HostExample <DriverClass> [--flow Unit|Software] [--job 0|1] [--bce 0..4] [--regions 0,1] [--image FILE]... [--set Option=Value]... [--chip FILE]\n" +
        "  the n-th --image is the data of the n-th region of --regions; --chip reads the chip's starting state from a JSON file";

    /// <summary>
    /// Region steps stream at most this many slices per BeginWrite and EndWrite pair. For example,
    /// 600 slices go as 256, 256 and 88.
    /// </summary>
    private const int SlicesPerChunk = 256;

    /// <summary>
    /// Runs the job the arguments describe on fpga, or on a new chip that fits the driver. Throws
    /// ArgumentException for arguments that name no job.
    /// </summary>
    public static HostRun Run(string[] args, AlgoFpgaApiv04 fpga = null)
    {
        if (args.Length == 0)
        {
            throw new ArgumentException("no driver class given");
        }
        // Searches only the assembly that holds AlgoMx25X35F, matching the simple type name of a
        // non-abstract BaseAlgo; if several match, the first one wins.
        Type driverType = typeof(Mx25X35F.AlgoMx25X35F).Assembly.GetTypes()
            .FirstOrDefault(type => type.Name == args[0] && typeof(BaseAlgo).IsAssignableFrom(type) && !type.IsAbstract)
            ?? throw new ArgumentException($"no driver class {args[0]}");
        // This needs a public parameterless constructor on the driver class.
        var driver = (BaseAlgo)Activator.CreateInstance(driverType);
        var run = new HostRun { Driver = driver };

        var flow = ExecutionFlowType.Unit;
        int[] regions = Array.Empty<int>();
        var images = new List<string>();
        var options = new List<string>();
        string chipFile = null;
        // Flags are read in pairs from args[1] on, so every flag takes exactly one value.
        for (int index = 1; index < args.Length; index += 2)
        {
            // A flag in last position has no value and throws here.
            string value = index + 1 < args.Length ? args[index + 1] : throw new ArgumentException($"{args[index]} needs a value");
            switch (args[index])
            {
                case "--flow": flow = Enum.Parse<ExecutionFlowType>(value); break;
                case "--job": driver.JobProcessEnum = (JobProcess)int.Parse(value); break;
                case "--bce": driver.JobBceProcessEnum = (JobBceProcess)int.Parse(value); break;
                // Empty entries are dropped, so "0,,1" gives regions 0 and 1; a non-number makes
                // int.Parse throw.
                case "--regions": regions = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(); break;
                case "--image": images.Add(value); break;
                case "--set": options.Add(value); break;
                case "--chip": chipFile = value; break;
                default: throw new ArgumentException($"unknown argument {args[index]}");
            }
        }

        Console.WriteLine($"Driver {driverType.Name}: {driver.DeviceMenuName} {driver.MemorySize}");
        // A new FPGA holds NumUserPages * PageSize bytes and reports the driver's chip ID.
        run.Fpga = fpga ?? new AlgoFpgaApiv04(driver.NumUserPages * driver.PageSize, driver.ChipId.ToArray());
        if (chipFile != null)
        {
            // The chip state is loaded before Init, so the driver starts against it.
            run.Fpga.LoadChipState(chipFile);
        }
        driver.FpgaApi = run.Fpga;
        driver.Init();
        // Regions are checked only after Init, against the region list the driver has at that
        // point.
        if (regions.Any(region => region < 0 || region >= driver.MemoryRegions.Count))
        {
            throw new ArgumentException($"--regions: {driverType.Name} has regions 0 to {driver.MemoryRegions.Count - 1}");
        }
        // Options are set after Init, so SetOption sees the operation lists as Init left them.
        foreach (string option in options)
        {
            SetOption(driver, option);
        }

        // The job's data: each image belongs to the region listed at its place.
        var data = new Dictionary<int, byte[]>();
        // Images pair with --regions by position. Extra regions without an image are allowed. If a
        // region is listed twice, the later image replaces the data but a second range is still
        // added.
        for (int index = 0; index < images.Count; index++)
        {
            int region = index < regions.Length ? regions[index] : throw new ArgumentException($"--image {images[index]} has no region in --regions");
            data[region] = File.ReadAllBytes(images[index]);
            // The limit is NumPages * PageSize of the target region.
            if (data[region].Length > driver.MemoryRegions[region].NumPages * driver.MemoryRegions[region].PageSize)
            {
                throw new ArgumentException($"--image {images[index]} is larger than region {region}");
            }
            var range = new MemoryRange(region);
            // Each range covers bytes 0 up to the image length.
            range.SubRangeIndexes.Add(new MemorySubRange(0, data[region].Length));
            driver.MemoryRanges.Add(range);
        }

        var errors = run.Errors;
        run.ValidationFailed = driver.Validate(ref errors);
        foreach (DriverValidationError error in errors)
        {
            Console.WriteLine($"Validation error {error.Code}: {error.Message}");
        }
        if (run.ValidationFailed)
        {
            // The job returns without power-up, queue or chip dump.
            return run;
        }

        var chipDump = run.ChipDump;
        try
        {
            // The queue is built inside the try, so a ViperException while building it is recorded
            // as Failure too.
            run.Queue.AddRange(driver.ConstructOperationQueue(flow, regions));
            RunStep(run, "Power Up", () => driver.PowerUp.Run());
            foreach (DriverOperation entry in run.Queue)
            {
                // Pre and Erase entries run as one IRun step each; every other type runs once per
                // region of the entry.
                if (entry.Type == DriverOperationType.Pre || entry.Type == DriverOperationType.Erase)
                {
                    RunStep(run, entry.Operation.Name, () => ((IRun)entry.Operation).Run());
                    continue;
                }
                foreach (int region in entry.Regions)
                {
                    // Regions without an image get null data, which RunRegionStep skips except for
                    // blank checks.
                    RunStep(run, $"{entry.Type} region {region}", () => RunRegionStep(run.Fpga, driver.MemoryRegions[region], entry.Type, data.GetValueOrDefault(region)));
                }
            }
        }
        catch (ViperException failure)
        {
            run.Failure = failure;
            Console.WriteLine($"Failed: {failure.ErrorCode} ({(int)failure.ErrorCode}): {failure.Message}");
        }
        finally
        {
            // The chip as the job left it, read before the supply goes off.
            AlgoFpgaApiv04 chip = run.Fpga;
            // This runs after a pass or a failure, so the registers show the chip as the job left
            // it.
            chipDump.Add($"Chip: ID {chip.CreateStringFromBuffer("", chip.JedecId)} - Status 0x{chip.Status:X2} - Configuration 0x{chip.Configuration:X2}" +
                         $" - Security 0x{chip.Security:X2} - Factory mode {(chip.FactoryMode ? "on" : "off")} - Supply {chip.IoVoltage}");
            chipDump.Add($"Chip: Status 2 0x{chip.Status2:X2} - Status 4 0x{chip.Status4:X2} - Lock 0x{chip.LockRegisterValue:X4} - Solid protection bits set {chip.SolidProtection.Count}" +
                         $" - Configuration 2 0x{chip.ConfigurationRegister2:X2} - Fast boot {chip.CreateStringFromBuffer("", chip.FastBoot)}" +
                         $" - Password {chip.CreateStringFromBuffer("", chip.Password)} - QPI {(chip.Qpi ? "on" : "off")}");
            // Region bytes are read only while the chip is powered, and power-down follows the
            // read.
            if (chip.Powered)
            {
                chipDump.AddRange(driver.MemoryRegions.Select((region, index) => $"Region {index} {region.Name}: {ReadFirstBytes(chip, region)}"));
                driver.PowerDown.Run();
            }
        }

        try
        {
            // This is called after power-down; any exception type is caught and recorded.
            run.DeviceInfo = driver.CollectDeviceInfo();
            Console.WriteLine($"Device info: {run.DeviceInfo}");
        }
        catch (Exception failure)
        {
            run.DeviceInfoFailure = failure;
            Console.WriteLine($"Device info failed: {failure.GetType().Name}: {failure.Message}");
        }
        // The dump is printed last, although it was collected before the device info.
        chipDump.ForEach(Console.WriteLine);
        return run;
    }

    private static void RunStep(HostRun run, string name, Action step)
    {
        Console.WriteLine($"Step {name}");
        // If the step throws, "Pass" is not printed and the name is not recorded, so Steps holds
        // only the steps that passed.
        step();
        Console.WriteLine("  Pass");
        run.Steps.Add(name);
    }

    /// <summary>
    /// Runs the region's data operation for a queued region step: program and verify with the
    /// job's data (a region without data is skipped), blank checks over the whole region.
    /// </summary>
    private static void RunRegionStep(AlgoFpgaApiv04 fpga, MemoryRegionV4 region, DriverOperationType type, byte[] data)
    {
        IConsumeData operation;
        if (type == DriverOperationType.BlankCheck || type == DriverOperationType.EraseVerify)
        {
            var blankCheck = region.BlankCheckOperation.First();
            operation = blankCheck;
            // The expected image covers the whole region, NumPages * SliceSizeBytes, built by
            // repeating RepeatData.
            data = new byte[region.NumPages * region.SliceSizeBytes];
            for (int index = 0; index < data.Length; index++)
            {
                data[index] = blankCheck.RepeatData[index % blankCheck.RepeatData.Length];
            }
        }
        else if (data == null)
        {
            Console.WriteLine("  no data for this region");
            return;
        }
        else
        {
            // Program takes the consumer that modifies the device; every other type takes the
            // first one that does not, which is verify for an OTP region.
            bool write = type == DriverOperationType.Program;
            operation = region.Operations.OfType<IConsumeData>().First(candidate => candidate.ModifiesDevice == write);
        }

        long sliceSize = region.SliceSizeBytes;
        // Rounds up to whole slices and pads with BlankValue. For example, 600 bytes in 256-byte
        // slices give 3 slices and 168 pad bytes.
        long slices = (data.Length + sliceSize - 1) / sliceSize;
        byte[] padded = data.Concat(Enumerable.Repeat(region.BlankValue, (int)(slices * sliceSize - data.Length))).ToArray();
        operation.BeginRange(region, 0);
        for (long first = 0; first < slices; first += SlicesPerChunk)
        {
            long count = Math.Min(SlicesPerChunk, slices - first);
            // The offset is counted in slices from the start of the region.
            var slice = new Slice(first, count, padded.Skip((int)(first * sliceSize)).Take((int)(count * sliceSize)).ToArray());
            // The data must be in the FPGA before BeginWrite, because verify compares against it.
            fpga.LoadSliceData(slice.Data);
            operation.BeginWrite(slice);
            operation.EndWrite(slice);
        }
        // The parameterless EndRange is called, never the overload that takes range CRCs.
        operation.EndRange();
    }

    /// <summary>
    /// The first bytes of the region, read through its read operation.
    /// </summary>
    private static string ReadFirstBytes(AlgoFpgaApiv04 fpga, MemoryRegionV4 region)
    {
        IProduceData read = region.Operations.OfType<IProduceData>().First();
        // A single slice at offset 0, sized to one slice of the region.
        var slice = new Slice(0, 1, new byte[region.SliceSizeBytes]);
        try
        {
            read.BeginRange(region, 0);
            read.Read(slice);
            read.EndRange();
            // Only the first 16 bytes are shown.
            return fpga.CreateStringFromBuffer("", slice.Data.Take(16).ToArray());
        }
        catch (ViperException failure)
        {
            // A failed read becomes the dump text, so the remaining regions are still dumped.
            return failure.Message;
        }
    }

    /// <summary>
    /// Sets the [Configurable] option named by its property or display name on the driver and on
    /// each of its operations that has it.
    /// </summary>
    private static void SetOption(BaseAlgo driver, string assignment)
    {
        // The split is limited to 2 parts, so a value may contain '=': "A=B=C" sets A to "B=C".
        string[] parts = assignment.Split('=', 2);
        if (parts.Length != 2)
        {
            throw new ArgumentException($"--set {assignment} is not Option=Value");
        }
        // The owners are the driver plus its four lists of pre-region and post-region operations.
        var owners = new object[] { driver }.Concat(driver.PreRegionOperations).Concat(driver.PostRegionOperations)
            .Concat(driver.PreRegionOperationsSet2).Concat(driver.PostRegionOperationsSet2);
        bool found = false;
        foreach (object owner in owners)
        {
            foreach (PropertyInfo property in owner.GetType().GetProperties())
            {
                var configurable = property.GetCustomAttribute<ConfigurableAttribute>();
                // Every matching property on every owner is set, not only the first; the name may
                // be the property name or the name in Configurable.
                if (configurable != null && (property.Name == parts[0] || configurable.Name == parts[0]))
                {
                    property.SetValue(owner, ParseValue(parts[1], property.PropertyType));
                    found = true;
                }
            }
        }
        if (!found)
        {
            throw new ArgumentException($"no option {parts[0]}");
        }
    }

    private static object ParseValue(string text, Type type)
    {
        if (type == typeof(string))
        {
            return text;
        }
        if (type == typeof(bool))
        {
            return bool.Parse(text);
        }
        if (type == typeof(byte[]))
        {
            // Spaces and every "0x" are removed, so "0x12 0x34" gives the bytes 0x12 and 0x34.
            return Convert.FromHexString(text.Replace(" ", "").Replace("0x", ""));
        }
        bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        // An enum member name is accepted when the text is neither hex nor starts with a digit.
        if (type.IsEnum && !hex && !char.IsDigit(text[0]))
        {
            return Enum.Parse(type, text);
        }
        // For example, "0x1F" parses as hex to 31. Convert.ChangeType throws when the number does
        // not fit, such as 300 for a byte.
        long number = hex ? long.Parse(text[2..], NumberStyles.HexNumber) : long.Parse(text);
        return type.IsEnum ? Enum.ToObject(type, number) : Convert.ChangeType(number, type);
    }

    private class Slice : IMultiSlice
    {
        public Slice(long sliceOffset, long numberOfSlices, byte[] data)
        {
            SliceOffset = sliceOffset;
            NumberOfSlices = numberOfSlices;
            Data = data;
        }

        public long NumberOfSlices { get; }

        public long SliceOffset { get; }

        /// <summary>
        /// The length is in bytes of Data, not in slices.
        /// </summary>
        public long Length => Data.Length;

        public byte[] Data { get; }
    }
}
