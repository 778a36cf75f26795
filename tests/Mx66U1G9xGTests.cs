/*
 * Runs AlgoMx66U1G9xG jobs through HostJobs.Run, using local wrappers that fix the driver name and
 * strip the driver's class prefix from queued names. Region 0 is flash and regions 1 to 3 are
 * 512-byte security areas, each filled from a fixed pattern and read back by Area from OTP offset
 * 0x1000 times the area number. Several tests chain runs on one chip to check that locks, solid
 * protection bits and registers persist into the next job. ProgrammedChip gives a chip with all
 * four regions written, for the verify flow.
 */
using AlgoApi;
using AlgoFoundation;
using HostExample;
using Xunit;
using static Tests.HostJobs;

namespace Tests;

/// <summary>
/// The jobs of the AlgoMx66U1G9xG driver (flash, three security areas, status registers 1-4, solid
/// protection bits and lock register), each run through the host example's runner on the FPGA stand-in.
/// </summary>
public class Mx66U1G9xGTests
{
    private static readonly byte[] Flash = Enumerable.Range(0, 1000).Select(index => (byte)(index * 7 + 1)).ToArray();
    /// <summary>
    /// Area k holds index ^ (k * 0x35), because * binds tighter than ^. At index 0, area 1 gives
    /// 0x35 and area 2 gives 0x6A.
    /// </summary>
    private static readonly byte[][] Areas = Enumerable.Range(1, 3).Select(area => Enumerable.Range(0, 512).Select(index => (byte)(index ^ area * 0x35)).ToArray()).ToArray();
    private static readonly string FlashFile = Save(Flash);
    private static readonly string[] AreaFiles = Areas.Select(Save).ToArray();
    /// <summary>
    /// The regions and images are listed in the same order, so image n lands in region n.
    /// </summary>
    private static readonly string AllRegions = $"--regions 0,1,2,3 --image {FlashFile} " + string.Join(" ", AreaFiles.Select(file => "--image " + file));
    /// <summary>
    /// Ends with "SolidProtectionBits=", so each test appends its own list, such as "0-15,20".
    /// </summary>
    private const string SolidProtection = "--set Enabled=true --set StatusReg3=0x24 --set SolidProtectionBits=";

    private static HostRun Run(string arguments, AlgoFpgaApiv04 fpga = null)
    {
        return HostJobs.Run("AlgoMx66U1G9xG", arguments, fpga);
    }

    private static string[] Queued(HostRun run)
    {
        // Region steps have no operation, so they appear by type alone, without their regions.
        return run.Queue.Select(entry => entry.Operation?.GetType().Name.Replace("AlgoMx66U1G9xG_", "") ?? entry.Type.ToString()).ToArray();
    }

    private static byte[] Area(AlgoFpgaApiv04 chip, int area)
    {
        // Area 1 starts at OTP offset 0x1000, area 2 at 0x2000 and area 3 at 0x3000; only the
        // first 512 bytes are taken.
        return chip.Otp.Skip(0x1000 * area).Take(512).ToArray();
    }

    private static AlgoFpgaApiv04 ProgrammedChip()
    {
        HostRun program = Run($"--bce 1 {AllRegions}");
        Assert.True(program.Passed);
        return program.Fpga;
    }

    [Fact]
    public void ProgramJobErasesAndWritesEveryRegionAndSetsTheRegisters()
    {
        // Data left on the chip must be erased first: programming only clears bits.
        var chip = new AlgoFpgaApiv04(0x4000000, new byte[] { 0xC2, 0x25, 0x3A });
        Array.Fill(chip.MainArray, (byte)0x00, 0, 0x20000);
        // Zeroes OTP offsets 0x1000 to 0x3FFF, which covers security areas 1 to 3.
        Array.Fill(chip.Otp, (byte)0x00, 0x1000, 0x3000);

        HostRun run = Run($"--job 0 --bce 3 {AllRegions}", chip);

        Assert.True(run.Passed);
        // The whole queue in order. The checks and clears come before the erase, and the register
        // writes come after the verify.
        Assert.Equal(new[] { "IdCheckOperation", "UniqueID", "CheckSecurityFlag", "ClearStatusRegister4", "ClearSpb", "Erase", "EraseVerify", "Program", "Verify",
                             "StatusRegister4", "LockRegister" }, Queued(run));
        Assert.Equal(Flash, chip.MainArray.Take(Flash.Length));
        Assert.All(Enumerable.Range(1, 3), area => Assert.Equal(Areas[area - 1], Area(chip, area)));
        // Status register 3 bit 0 shows 4-byte mode, which the region reads of the chip dump enter again.
        Assert.Equal((0x00, 0x02, 0x21, 0x00, 0xFFFF), (chip.Status, chip.Status2, chip.Configuration, chip.Status4, chip.LockRegister));
    }

    [Fact]
    public void StatusRegistersAreSetAndVerifiedExactlyWithinTheirMasks()
    {
        const string registers = "--set StatusReg1=0x3C --set StatusReg2=0x42 --set StatusReg3=0x64 --set StatusReg4=0x48";
        HostRun set = Run(registers);
        Assert.True(set.Passed);
        // StatusReg3 was set to 0x64 but reads 0x65: bit 0, the 4-byte mode bit, is set alongside
        // it.
        Assert.Equal((0x3C, 0x42, 0x65, 0x48), (set.Fpga.Status, set.Fpga.Status2, set.Fpga.Configuration, set.Fpga.Status4));

        Assert.True(Run("--job 1 " + registers, set.Fpga).Passed);
        // Only StatusReg4 changes, so the verify reports that register with its expected and
        // actual values.
        HostRun other = Run("--job 1 " + registers.Replace("StatusReg4=0x48", "StatusReg4=0x40"), set.Fpga);
        Assert.Equal(ErrorCodes.SPIError, other.Failure.ErrorCode);
        Assert.Contains("Status Register 4 - Expected: 0x40 - Actual: 0x48", other.Failure.Message);

        HostRun invalid = Run("--set StatusReg1=0x01 --set StatusReg2=0x01 --set StatusReg3=0x01 --set StatusReg4=0x01");
        Assert.True(invalid.ValidationFailed);
        // The first four errors follow register order 1 to 4, and none of their usable masks
        // includes bit 0.
        Assert.Equal(new[] { "FC", "7A", "66", "68" }, invalid.Errors.Take(4).Select(error => error.Message.Split("Mask:0x")[1].Trim()));
        Assert.Contains("Already programmed bits:0x02", invalid.Errors[4].Message);
        // A validation failure leaves the queue empty, so nothing touches the chip.
        Assert.Empty(invalid.Queue);
    }

    [Fact]
    public void LockedSecurityAreaStopsTheJobBeforeAnyWriteAndIsNotErased()
    {
        // Status register 2 bit 3 locks security area 1 for good once the job has written it.
        HostRun locking = Run($"--bce 3 --regions 1 --image {AreaFiles[0]} --set StatusReg2=0x0A");
        Assert.True(locking.Passed);
        AlgoFpgaApiv04 chip = locking.Fpga;
        Assert.Equal(0x0A, chip.Status2);

        // Asking to write area 1 again is refused right after the Unique ID step. The flash,
        // requested in the same job, stays at 0xFF.
        HostRun refused = Run($"--bce 3 --regions 0,1 --image {FlashFile} --image {AreaFiles[1]} --set StatusReg2=0x0A", chip);
        Assert.Equal(ErrorCodes.MODIFY_LOCKED_VALUE, refused.Failure.ErrorCode);
        Assert.Equal(new[] { "Power Up", "Device ID Check", "Unique ID" }, refused.Steps);
        Assert.All(chip.MainArray.Take(Flash.Length), value => Assert.Equal(0xFF, value));

        // Area 2 can still be written, and area 1 keeps the data of the first job.
        HostRun otherArea = Run($"--bce 3 --regions 2 --image {AreaFiles[1]} --set StatusReg2=0x0A", chip);
        Assert.True(otherArea.Passed);
        Assert.Equal(Areas[0], Area(chip, 1));
        Assert.Equal(Areas[1], Area(chip, 2));
    }

    [Fact]
    public void SolidProtectionBitsAreSetAndVerified()
    {
        HostRun set = Run(SolidProtection + "0-15,20");
        Assert.True(set.Passed);
        Assert.Contains("SpbRegister", Queued(set));
        // Indices 0 to 15 are 4 KB sectors 0x0000 to 0xF000. Index 20 is 64 KB block 5 (20 - 15),
        // at 0x50000.
        Assert.Equal(Enumerable.Range(0, 16).Select(sector => (uint)sector * 0x1000).Append(5u * 0x10000), set.Fpga.SolidProtection.Order());

        Assert.True(Run("--job 1 " + SolidProtection + "0-15,20", set.Fpga).Passed);
        // Verifying with a list that lacks index 20 fails and names that index.
        HostRun other = Run("--job 1 " + SolidProtection + "0-15", set.Fpga);
        Assert.Equal(ErrorCodes.VerifyOperationFail, other.Failure.ErrorCode);
        Assert.Contains("SPB Region Index 20", other.Failure.Message);
    }

    [Theory]
    [InlineData("--set Enabled=true --set SolidProtectionBits=0-15", "WPS Bit in Status Register 3 is Disabled")]
    [InlineData(SolidProtection + "5,3", "ascending order")]
    [InlineData(SolidProtection + "1a", "Invalid Character \"a\"")]
    [InlineData(SolidProtection + "3-1", "Lower SPB region index cannot be higher")]
    [InlineData(SolidProtection + "1054", "highest SPB region index 1053")]
    public void SolidProtectionBitListIsValidated(string options, string error)
    {
        HostRun run = Run(options);
        Assert.True(run.ValidationFailed);
        Assert.Contains(error, Assert.Single(run.Errors).Message);
    }

    [Fact]
    public void LockDownFreezesTheSolidProtectionBitsForTheNextJob()
    {
        // Locking down needs status register 3 at 0x24. The lock register then reads 0xFFBF.
        HostRun lockDown = Run("--set StatusReg3=0x24 --set LockRegister=LockDownSpb");
        Assert.True(lockDown.Passed);
        Assert.Equal(0xFFBF, lockDown.Fpga.LockRegister);

        // The next job is refused as locked before any erase step runs.
        HostRun next = Run("--bce 3", lockDown.Fpga);
        Assert.Equal(ErrorCodes.DEVICE_LOCKED, next.Failure.ErrorCode);
        Assert.DoesNotContain("Erase", next.Steps);

        // Without status register 3's WPS setting, the same lock-down request fails validation.
        HostRun withoutWps = Run("--set LockRegister=LockDownSpb");
        Assert.Contains("Unable to Lock Down SPB", Assert.Single(withoutWps.Errors).Message);
    }

    [Fact]
    public void VerifyFlowVerifiesTheEnabledRegionsAndNeedsOne()
    {
        AlgoFpgaApiv04 chip = ProgrammedChip();
        HostRun verify = Run($"--flow Software {AllRegions}", chip);
        Assert.True(verify.Passed);
        // The verify flow queues Verify once, followed by the register verifies, with no erase or
        // program.
        Assert.Equal(new[] { "IdCheckOperation", "UniqueID", "Verify", "StatusRegister4", "SpbRegister", "LockRegister" }, Queued(verify));

        // OTP offset 0x2005 is byte 5 of security area 2. The failure message names that address.
        chip.Otp[0x2005] ^= 0x01;
        HostRun changed = Run($"--flow Software {AllRegions}", chip);
        Assert.Equal(ErrorCodes.VerifyOperationFail, changed.Failure.ErrorCode);
        Assert.Contains("0x2005", changed.Failure.Message);

        HostRun noRegion = Run("--flow Software");
        // With no regions, the Software flow fails before any step is recorded.
        Assert.Equal(ErrorCodes.NOT_DEFINED, noRegion.Failure.ErrorCode);
        Assert.Empty(noRegion.Steps);
    }
}
