using AlgoApi;
using HostExample;

namespace Tests;

/// <summary>
/// What the driver tests share: image files and a run of the host example's runner.
/// </summary>
internal static class HostJobs
{
    public static string Save(byte[] data)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    public static HostRun Run(string driver, string arguments, AlgoFpgaApiv04 fpga = null)
    {
        return HostRunner.Run($"{driver} {arguments}".Split(' ', StringSplitOptions.RemoveEmptyEntries), fpga);
    }
}
