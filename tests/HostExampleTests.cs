using AlgoApi;
using AlgoFoundation;
using HostExample;
using Xunit;
using static Tests.HostJobs;

namespace Tests;

/// <summary>
/// The jobs of the AlgoMx25X35F driver, each run through the host example's runner on the FPGA stand-in.
/// </summary>
public class HostExampleTests
{
    /// <summary>
    /// The byte cast wraps the value: index 37 gives 260, stored as 4. Neighbouring bytes always
    /// differ by 7, so no run of equal bytes hides a skipped write.
    /// </summary>
    private static readonly byte[] Flash = Enumerable.Range(0, 1000).Select(index => (byte)(index * 7 + 1)).ToArray();
    /// <summary>
    /// The cast drops bit 8 of the index, so the second 256 bytes repeat the first; index 0 gives
    /// 0x5A.
    /// </summary>
    private static readonly byte[] OtpData = Enumerable.Range(0, 512).Select(index => (byte)(index ^ 0x5A)).ToArray();
    /// <summary>
    /// Static initializers write each image once to a temp file, and the option strings reuse its
    /// path.
    /// </summary>
    private static readonly string FlashFile = Save(Flash);
    private static readonly string OtpFile = Save(OtpData);
    /// <summary>
    /// The images go to regions 0 and 1 in the order of the --image options, so MainArray gets
    /// Flash and Otp gets OtpData.
    /// </summary>
    private static readonly string ProgramBothRegions = $"--bce 3 --regions 0,1 --image {FlashFile} --image {OtpFile}";

    private static HostRun Run(string arguments, AlgoFpgaApiv04 fpga = null)
    {
        return HostJobs.Run("AlgoMx25X35F", arguments, fpga);
    }

    /// <summary>
    /// An entry without an operation is named by its Type, so every entry becomes one comparable
    /// string.
    /// </summary>
    private static string[] Queued(HostRun run)
    {
        return run.Queue.Select(entry => entry.Operation?.GetType().Name ?? entry.Type.ToString()).ToArray();
    }

    /// <summary>
    /// Fails the calling test at once if the program job does not pass, so callers always start
    /// from known content.
    /// </summary>
    private static AlgoFpgaApiv04 ProgrammedChip()
    {
        HostRun program = Run(ProgramBothRegions);
        Assert.True(program.Passed);
        return program.Fpga;
    }

    [Fact]
    public void ProgramJobWritesBothImagesAndTheRegisterOptions()
    {
        HostRun run = Run($"--job 0 {ProgramBothRegions} --set StatusReg=0x40 --set ConfigurationReg=0x08 --set LockDownSecuredOtp=true");

        Assert.True(run.Passed);
        // The full program sequence: ID and OTP protection checks, both clears, erase and erase
        // verify, program, verify, then the register writes.
        Assert.Equal(new[] { "IdCheckOperation", "AlgoMx25CheckOtpProtection", "AlgoMx25X35FClearIbp", "AlgoMx25X35FClearStatusAndConfig", "AlgoMx25X35FErase",
                             "EraseVerify", "Program", "Verify", "AlgoMx25X35FStatusAndConfig", "AlgoMx25X35FSecurityRegister" }, Queued(run));
        Assert.Equal(Flash, run.Fpga.MainArray.Take(Flash.Length));
        Assert.Equal(OtpData, run.Fpga.Otp.Take(OtpData.Length));
        // The --set values read back unchanged, and LockDownSecuredOtp shows as 0x02 in Security.
        Assert.Equal((0x40, 0x08, 0x02), (run.Fpga.Status, run.Fpga.Configuration, run.Fpga.Security));
    }

    [Fact]
    public void VerifyOnlyJobPassesOnAProgrammedChipAndFailsAfterOneByteChanged()
    {
        AlgoFpgaApiv04 chip = ProgrammedChip();

        HostRun verify = Run($"--job 1 --regions 0,1 --image {FlashFile} --image {OtpFile}", chip);
        Assert.True(verify.Passed);
        // Job 1 queues no clear, erase or program step.
        Assert.Equal(new[] { "IdCheckOperation", "Verify", "AlgoMx25X35FStatusAndConfig", "AlgoMx25X35FSecurityRegister" }, Queued(verify));

        // Flipping one bit at offset 0x123 must fail the verify, and the message must name that
        // address.
        chip.MainArray[0x123] ^= 0x01;
        HostRun changed = Run($"--job 1 --regions 0,1 --image {FlashFile} --image {OtpFile}", chip);
        Assert.Equal(ErrorCodes.VERIFY_ERROR, changed.Failure.ErrorCode);
        Assert.Contains("0x123", changed.Failure.Message);
    }

    [Fact]
    public void SoftwareFlowVerifiesTheEnabledRegionsAndNeedsOne()
    {
        HostRun verify = Run($"--flow Software --regions 0,1 --image {FlashFile} --image {OtpFile}", ProgrammedChip());
        Assert.True(verify.Passed);
        Assert.Equal(new[] { "IdCheckOperation", "Verify", "AlgoMx25X35FStatusAndConfig", "AlgoMx25X35FSecurityRegister" }, Queued(verify));

        // Without --regions the flow fails with InvalidArgument before any step runs.
        HostRun noRegion = Run("--flow Software");
        Assert.Equal(ErrorCodes.InvalidArgument, noRegion.Failure.ErrorCode);
        Assert.Empty(noRegion.Steps);
    }

    [Fact]
    public void BlankCheckEraseSelectionsQueueTheirChecks()
    {
        HostRun all = Run("--bce 4 --regions 0,1");
        Assert.True(all.Passed);
        // The slice takes entries 4, 5 and 6; selection 4 puts a blank check before the erase and
        // its verify.
        Assert.Equal(new[] { "BlankCheck", "AlgoMx25X35FErase", "EraseVerify" }, Queued(all)[4..7]);

        // BCE 2 checks the regions without erasing them first, so a programmed chip fails it.
        HostRun checkOnly = Run("--bce 2 --regions 0", ProgrammedChip());
        Assert.Equal(ErrorCodes.BlankCheckFailed, checkOnly.Failure.ErrorCode);
        Assert.DoesNotContain("AlgoMx25X35FErase", Queued(checkOnly));

        HostRun none = Run("--bce 0 --regions 0");
        Assert.DoesNotContain(Queued(none), step => step is "BlankCheck" or "AlgoMx25X35FErase" or "EraseVerify");
    }

    [Fact]
    public void WriteProtectionSelectNeedsTheProtectionBitsAndLeavesTheChipProgrammable()
    {
        // StatusReg 0x01 with WriteProtectionSelect gives two validation errors in this order, and
        // nothing is queued.
        HostRun invalid = Run("--set WriteProtectionSelect=true --set StatusReg=0x01");
        Assert.True(invalid.ValidationFailed);
        Assert.Equal(2, invalid.Errors.Count);
        Assert.Contains("Usable bit Mask", invalid.Errors[0].Message);
        Assert.Contains("WPSEL", invalid.Errors[1].Message);
        Assert.Empty(invalid.Queue);

        HostRun select = Run("--set WriteProtectionSelect=true --set StatusReg=0x3C");
        Assert.True(select.Passed);
        // WriteProtectionSelect reads back as 0x80 in Security.
        Assert.Equal((0x3C, 0x80), (select.Fpga.Status, select.Fpga.Security));

        // After power-up every block of a WPSEL chip is protected until the gang unlock of the next job.
        HostRun reprogram = Run($"--bce 3 --regions 0 --image {FlashFile} --set WriteProtectionSelect=true --set StatusReg=0x3C", select.Fpga);
        Assert.True(reprogram.Passed);
        Assert.Equal(Flash, reprogram.Fpga.MainArray.Take(Flash.Length));
    }

    [Fact]
    public void CollectDeviceInfoGivesTheDriversJson()
    {
        Assert.Equal("{\"Version\":1,\"Status\":{},\"Security\":{}}", Run("--job 1").DeviceInfo);
    }

    [Fact]
    public void WrongIdOrLockedOtpStopsTheJobBeforeAnyWrite()
    {
        // An ID other than this driver's fails the ID check, and the image-length bytes keep 0xFF.
        var otherPart = new AlgoFpgaApiv04(0x1000000, new byte[] { 0xC2, 0x20, 0x19 });
        HostRun wrongId = Run(ProgramBothRegions, otherPart);
        Assert.Equal(ErrorCodes.IdCheckError, wrongId.Failure.ErrorCode);
        Assert.All(otherPart.MainArray.Take(Flash.Length), value => Assert.Equal(0xFF, value));

        var locked = new AlgoFpgaApiv04(0x1000000, new byte[] { 0xC2, 0x25, 0x38 }) { Security = 0x02 };
        HostRun refused = Run(ProgramBothRegions, locked);
        Assert.Equal(ErrorCodes.DeviceProtected, refused.Failure.ErrorCode);
        // A matching ID with Security 0x02 stops after power-up and ID check, before any erase or
        // program step.
        Assert.Equal(new[] { "Power Up", "Device ID Check" }, refused.Steps);
    }
}
