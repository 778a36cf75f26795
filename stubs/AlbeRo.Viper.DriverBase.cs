// Stand-in for the programmer host's driver base (namespace AlbeRo.Viper.DriverBase.Driver), which is not available
// here. Only what the drivers use: the memory region that holds a region's data operations.
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.DriverBase.Driver
{
    /// <summary>
    /// A memory region of numPages pages of pageSize bytes, moved in slices of sliceSize bytes. The
    /// host runs its data operations: Operations holds the write, verify and read operations,
    /// BlankCheckOperation the blank check.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numPages, long pageSize, int startPage, byte blankValue, long sliceSize, bool hidden, int sortOrder, IDictionary<string, string> regionFeature)
        {
            Name = name;
            NumPages = numPages;
            PageSize = pageSize;
            BlankValue = blankValue;
            SliceSizeBytes = sliceSize;
        }

        public string Name { get; }

        public long NumPages { get; }

        public long PageSize { get; }

        public byte BlankValue { get; }

        public long SliceSizeBytes { get; }

        public ICollection<IOperation> Operations { get; } = new Collection<IOperation>();

        public ICollection<IRepeatDataV3> BlankCheckOperation { get; } = new Collection<IRepeatDataV3>();
    }
}
