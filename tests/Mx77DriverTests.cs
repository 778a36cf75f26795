/*
 * Runs AlgoMx77Xxx50F and AlgoMx77X25650F jobs through HostJobs.Run and checks queue order for
 * each blank check and erase selection, verify-only behaviour, the secured OTP lock-down bit, the
 * status and configuration registers, and the Software flow. Queued takes a queue directly, so it
 * also names queues built by calling ConstructOperationQueue; regionStepsOnly drops Pre entries.
 * ProgrammedChip writes flash and OTP with bce 3 and returns the chip for later runs in the same
 * test.
 */
using AlbeRo.Viper.DriverInterface.Algo;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoFoundation;
using HostExample;
using ViperExceptions;
using Xunit;
using static Tests.HostJobs;

namespace Tests;

/// <summary>
/// The jobs of the AlgoMx77Xxx50F and AlgoMx77X25650F drivers, each run through the host example's runner on the FPGA
/// stand-in.
/// </summary>
public class Mx77DriverTests
{
    private const string Xxx50F = "AlgoMx77Xxx50F";
    private const string X25650F = "AlgoMx77X25650F";
    private static readonly byte[] Flash = Enumerable.Range(0, 1000).Select(index => (byte)(index * 3 + 5)).ToArray();
    private static readonly byte[] OtpData = Enumerable.Range(0, 512).Select(index => (byte)(index ^ 0xA5)).ToArray();
    private static readonly string OtpFile = Save(OtpData);
    /// <summary>
    /// Region 0's flash image comes first, then region 1's OTP image, matching "--regions 0,1".
    /// </summary>
    private static readonly string Images = $"--image {Save(Flash)} --image {OtpFile}";

    /// <summary>
    /// The queue's operations by class name and its region steps with their regions, e.g. "EraseVerify(1)".
    /// </summary>
    private static string[] Queued(IEnumerable<DriverOperation> queue, bool regionStepsOnly = false)
    {
        // Keeps every entry whose type is not Pre. The tests show that this keeps the erase
        // operation and the region steps.
        return queue.Where(entry => !regionStepsOnly || entry.Type != DriverOperationType.Pre)
            .Select(entry => entry.Operation?.GetType().Name ?? $"{entry.Type}({string.Join(",", entry.Regions)})").ToArray();
    }

    private static AlgoFpgaApiv04 ProgrammedChip(string driver, string options = "")
    {
        HostRun program = Run(driver, $"--bce 3 --regions 0,1 {Images} {options}");
        Assert.True(program.Passed);
        return program.Fpga;
    }

    [Fact]
    public void ProgramJobWritesTheFlashAndOtpRegions()
    {
        HostRun run = Run(Xxx50F, $"--job 0 --bce 4 --regions 0,1 {Images}");
        Assert.True(run.Passed);
        // OTP region 1 is only erase-verified, never erased. Blank check, erase and erase verify
        // apply to flash region 0.
        Assert.Equal(new[] { "IdCheckOperation", "AlgoMx25CheckOtpProtection", "AlgoMx25X35FClearStatusAndConfig", "EraseVerify(1)", "BlankCheck(0)",
                             "AlgoMx25X35FErase", "EraseVerify(0)", "Program(0,1)", "Verify(0,1)", "AlgoMx25X35FStatusAndConfig", "AlgoMx77Xxx50FSecurityRegister" }, Queued(run.Queue));
        Assert.Equal(Flash, run.Fpga.MainArray.Take(Flash.Length));
        Assert.Equal(OtpData, run.Fpga.Otp.Take(OtpData.Length));
        // With no register options, device info carries empty Status and Security objects.
        Assert.Equal("{\"Version\":1,\"Status\":{},\"Security\":{}}", run.DeviceInfo);

        // The factory OTP region of the 256-Mbit part lies behind its two 256-byte customer OTP pages.
        HostRun both = Run(X25650F, $"--job 0 --bce 4 --regions 0,1,2 {Images} --image {OtpFile}");
        Assert.True(both.Passed);
        Assert.Equal(new[] { "EraseVerify(1,2)", "BlankCheck(0)", "AlgoMx25X35FErase", "EraseVerify(0)", "Program(0,1,2)", "Verify(0,1,2)" }, Queued(both.Queue, true));
        // OTP offsets 0 to 1023 hold region 1's data followed by region 2's, both OtpData.
        Assert.Equal(OtpData.Concat(OtpData), both.Fpga.Otp.Take(1024));
    }

    /// <summary>
    /// bce 4 queues blank check, erase and erase verify; 3 queues erase and erase verify; 1 queues
    /// erase alone. The expected steps come before Program and Verify.
    /// </summary>
    [Theory]
    [InlineData(Xxx50F, 4, "0", "BlankCheck(0) AlgoMx25X35FErase EraseVerify(0)")]
    [InlineData(Xxx50F, 3, "0", "AlgoMx25X35FErase EraseVerify(0)")]
    [InlineData(Xxx50F, 2, "1", "EraseVerify(1) EraseVerify(0)")]
    [InlineData(Xxx50F, 1, "0", "AlgoMx25X35FErase")]
    [InlineData(X25650F, 4, "1", "EraseVerify(1) AlgoMx25X35FErase")]
    [InlineData(X25650F, 3, "0", "AlgoMx25X35FErase EraseVerify(0)")]
    [InlineData(X25650F, 2, "0,2", "EraseVerify(2) EraseVerify(0)")]
    [InlineData(X25650F, 1, "0,1,2", "AlgoMx25X35FErase")]
    public void BlankCheckEraseSelectionsQueueTheirRegionSteps(string driver, int bce, string regions, string steps)
    {
        HostRun run = Run(driver, $"--bce {bce} --regions {regions}");
        Assert.True(run.Passed);
        // The expected list is the row's steps followed by Program and Verify on the same regions.
        Assert.Equal(steps.Split(' ').Concat(new[] { $"Program({regions})", $"Verify({regions})" }), Queued(run.Queue, true));
    }

    [Theory]
    [InlineData(Xxx50F)]
    [InlineData(X25650F)]
    public void NullRegionListQueuesNoRegionStep(string driver)
    {
        HostRun run = Run(driver, "--bce 4");
        // With null regions, the built queue holds only the erase operation and no region step.
        Assert.Equal(new[] { "AlgoMx25X35FErase" }, Queued(run.Driver.ConstructOperationQueue(ExecutionFlowType.Unit, null), true));
    }

    [Theory]
    [InlineData(Xxx50F)]
    [InlineData(X25650F)]
    public void VerifyOnlyJobComparesAndWarnsOfAnEraseSelection(string driver)
    {
        AlgoFpgaApiv04 chip = ProgrammedChip(driver);
        HostRun verify = Run(driver, $"--job 1 --regions 0,1 {Images}", chip);
        Assert.True(verify.Passed);
        Assert.Empty(verify.Errors);
        // A verify-only job queues only the ID check, Verify and the register verifies.
        Assert.Equal(new[] { "IdCheckOperation", "Verify(0,1)", "AlgoMx25X35FStatusAndConfig", "AlgoMx77Xxx50FSecurityRegister" }, Queued(verify.Queue));

        // The warning does not stop the job: the erase runs and the verify then finds the flash blank.
        HostRun erase = Run(driver, $"--job 1 --bce 1 --regions 0,1 {Images}", chip);
        // The warning's code is a JobStatus value, cast to int to compare it with the error's
        // Code.
        Assert.Equal((int)JobStatus.WARNING_BLANK_CHECK_ERASE_SELECTED, Assert.Single(erase.Errors).Code);
        Assert.Contains("Verify Only", erase.Errors[0].Message);
        // The erase ran, so verifying against the images fails.
        Assert.Equal(ErrorCodes.VERIFY_ERROR, erase.Failure.ErrorCode);
        Assert.Contains("Erase", erase.Steps);
    }

    [Fact]
    public void LockDownSecuredOtpSetsTheLockBitThatVerifySees()
    {
        AlgoFpgaApiv04 locked = ProgrammedChip(X25650F, "--set LockDownSecuredOtp=true");
        // Lock-down sets security register bit 1 (0x02).
        Assert.Equal(0x02, locked.Security);
        Assert.True(Run(X25650F, "--job 1 --set LockDownSecuredOtp=true", locked).Passed);

        // Verify only with the option expects the bit already set.
        HostRun unlocked = Run(X25650F, "--job 1 --set LockDownSecuredOtp=true", ProgrammedChip(X25650F));
        // A verify-only job with the option on a part without the bit fails at the security
        // register verify.
        Assert.Equal(ErrorCodes.ValidationError, unlocked.Failure.ErrorCode);
        Assert.Contains("Verify Security Register", unlocked.Failure.Message);

        // A locked part refuses new customer OTP data before anything is written.
        HostRun refused = Run(X25650F, $"--bce 3 --regions 0,1 {Images}", locked);
        // A locked part refuses new OTP data right after the ID check, before any erase or
        // program.
        Assert.Equal(ErrorCodes.DeviceProtected, refused.Failure.ErrorCode);
        Assert.Equal(new[] { "Power Up", "Device ID Check" }, refused.Steps);

        // A read of a part that also shows bit 0 leaves nothing behind for a verify on the same driver.
        locked.Security |= 0x01;
        HostRun read = Run(X25650F, $"--flow Software --regions 0,1 {Images} --set LockDownSecuredOtp=true", locked);
        Assert.True(read.Passed);
        // Rebuilds the queue for Verify on the driver that ran the read, then powers up and runs
        // the security register operation. The test passes only if this run does not throw.
        read.Driver.JobProcessEnum = JobProcess.Verify;
        read.Driver.ConstructOperationQueue(ExecutionFlowType.Unit, null);
        read.Driver.PowerUp.Run();
        read.Driver.PostRegionOperations.OfType<Mx25X35F.AlgoMx77Xxx50F.AlgoMx77Xxx50FSecurityRegister>().Single().Run();
    }

    [Fact]
    public void StatusAndConfigurationRegistersAreSetAndVerified()
    {
        HostRun set = Run(Xxx50F, "--set StatusReg=0x5C --set ConfigurationReg=0x08");
        Assert.True(set.Passed);
        Assert.Equal((0x5C, 0x08), (set.Fpga.Status, set.Fpga.Configuration));
        Assert.True(Run(Xxx50F, "--job 1 --set StatusReg=0x5C --set ConfigurationReg=0x08", set.Fpga).Passed);

        // Without options, the verify expects values other than 0x5C and 0x08, so it fails.
        HostRun other = Run(Xxx50F, "--job 1", set.Fpga);
        Assert.Equal(ErrorCodes.DeviceVerificationFailed, other.Failure.ErrorCode);

        // The quad enable bit (0x40) is the part's default and must stay set.
        HostRun noQe = Run(Xxx50F, "--set StatusReg=0x3C");
        // 0x3C lacks bit 0x40, so validation fails and the queue stays empty.
        Assert.True(noQe.ValidationFailed);
        Assert.Contains("Already programmed bits:0x40", Assert.Single(noQe.Errors).Message);
        Assert.Empty(noQe.Queue);
    }

    [Theory]
    [InlineData(Xxx50F, ErrorCodes.InvalidRequest)]
    [InlineData(X25650F, ErrorCodes.WARNING_CONSTRUCT_OQ_NO_ENABLED_REGION)]
    public void SecondFlowVerifiesTheEnabledRegionsReportsTheSecurityRegisterAndNeedsOne(string driver, ErrorCodes noRegionCode)
    {
        // The read flow reports the security register without comparing it to the option.
        AlgoFpgaApiv04 locked = ProgrammedChip(driver, "--set LockDownSecuredOtp=true");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Console output goes to a synchronized StringWriter so the read log can be searched.
        Console.SetOut(TextWriter.Synchronized(log));
        HostRun verify;
        try
        {
            verify = Run(driver, $"--flow Software --regions 0,1 {Images}", locked);
        }
        finally
        {
            // Restored in finally, so later tests keep the real console even when Run throws.
            Console.SetOut(console);
        }
        Assert.True(verify.Passed);
        Assert.Equal(new[] { "Verify(0,1)", "AlgoMx25X35FStatusAndConfig", "AlgoMx77Xxx50FSecurityRegister" }, Queued(verify.Queue));
        // The read flow prints the security register value (02 after lock-down) instead of
        // comparing it.
        Assert.Contains("Read - Security Register: 02", log.ToString());

        HostRun noRegion = Run(driver, "--flow Software");
        Assert.Equal(noRegionCode, noRegion.Failure.ErrorCode);
        // Calling ConstructOperationQueue directly with null regions throws the same error code
        // that the run reported.
        Assert.Equal(noRegionCode, Assert.Throws<ViperException>(() => noRegion.Driver.ConstructOperationQueue(ExecutionFlowType.Software, null)).ErrorCode);
    }
}
