// The host's part for the drivers: runs one job of a driver against the FPGA stand-in (see HostRunner).
using HostExample;

try
{
    return HostRunner.Run(args).Passed ? 0 : 1;
}
catch (ArgumentException usageError)
{
    Console.Error.WriteLine(usageError.Message);
    Console.Error.WriteLine(HostRunner.Usage);
    return 2;
}
