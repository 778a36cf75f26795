using AlgoApi;
using AlgoCaltatraMx25;
using AlgoFoundation;
using HostExample;
using Xunit;
using static Tests.HostJobs;

namespace Tests;

/// <summary>
/// The jobs of the drivers derived from AlgoMx25X35F, each run through the host example's runner on the FPGA stand-in.
/// </summary>
public class Mx25DerivedDriverTests
{
    /// <summary>
    /// The cast wraps the value: index 84 gives 257, stored as 1.
    /// </summary>
    private static readonly byte[] Flash = Enumerable.Range(0, 1000).Select(index => (byte)(index * 3 + 5)).ToArray();
    /// <summary>
    /// Each byte is the complement of its index: index 0 gives 0xFF, index 255 gives 0x00.
    /// </summary>
    private static readonly byte[] OtpData = Enumerable.Range(0, 256).Select(index => (byte)~index).ToArray();
    private static readonly string FlashFile = Save(Flash);
    private static readonly string OtpFile = Save(OtpData);
    private const string WriteProtection = "--set WriteProtectionSelect=true --set StatusReg=0x7C";
    /// <summary>
    /// Callers append the password hex to this string, and it sets StatusReg 0x3C rather than the
    /// 0x7C of WriteProtection.
    /// </summary>
    private const string PasswordJob = "--set WriteProtectionSelect=true --set StatusReg=0x3C --set LockRegister=0xFB --set Password=";

    private static string Queued(HostRun run)
    {
        // Strips the AlgoMx25X35F prefix so one expected string fits every derived part. Names
        // without the prefix, such as AlgoMx25CheckOtpProtection, stay whole.
        return string.Join(",", run.Queue.Select(entry => entry.Operation?.GetType().Name.Replace("AlgoMx25X35F", "") ?? entry.Type.ToString()));
    }

    /// <summary>
    /// Each row gives the driver, the main array size in bytes and the JEDEC ID text, plus an entry
    /// queued before the ID check and the entries queued last. The firstPre value carries its own
    /// trailing comma.
    /// </summary>
    [Theory]
    [InlineData("AlgoMx25X45G", 0x2000000, "C2 20 19", "", "LockRegister")]
    [InlineData("AlgoMx25X51245G", 0x2000000, "C2 20 19", "DummyRead,", "PasswordRegister,PpmLockRegisterSpm")]
    [InlineData("AlgoMx25X72F", 0x2000000, "C2 20 19", "", "LockRegister")]
    [InlineData("AlgoMx25Ux356", 0x800000, "C2 25 37", "", "LockRegister")]
    [InlineData("AlgoMx25Lxx736", 0x1000000, "C2 20 18", "", "LockRegister")]
    public void ProgramJobWritesTheFlashAndTheOtpOfEachPart(string driver, int size, string id, string firstPre, string lastPost)
    {
        HostRun run = Run(driver, $"--bce 3 --regions 0,1 --image {FlashFile} --image {OtpFile}");

        Assert.True(run.Passed);
        Assert.Equal($"{firstPre}IdCheckOperation,AlgoMx25CheckOtpProtection,ClearSpb,ClearStatusAndConfig,Erase,EraseVerify,Program,Verify," +
                     $"StatusAndConfig,SecuritySettings,{lastPost}", Queued(run));
        // The ID bytes print in the same space-separated form as the row's id text.
        Assert.Equal((size, id), (run.Fpga.MainArray.Length, run.Fpga.CreateStringFromBuffer("", run.Fpga.JedecId)));
        Assert.Equal(Flash, run.Fpga.MainArray.Take(Flash.Length));
        Assert.Equal(OtpData, run.Fpga.Otp.Take(OtpData.Length));
    }

    [Fact]
    public void SecuritySettingsLockTheOtpAndSetTheListedSolidProtectionBits()
    {
        HostRun run = Run("AlgoMx25X72F", $"{WriteProtection} --set LockDownSecuredOtp=true --set SolidProtectionBits=0-15,20");

        Assert.True(run.Passed);
        // 0x82 combines the 0x02 of LockDownSecuredOtp with the 0x80 of WriteProtectionSelect, as
        // the single-option tests read them back.
        Assert.Equal(0x82, run.Fpga.Security);
        // Sectors 0-15 are the 4 KB sectors of the first 64 KB block; index 20 is the 64 KB block 5.
        Assert.Equal(Enumerable.Range(0, 16).Select(index => (uint)index * 0x1000).Append(0x50000u).Order(), run.Fpga.SolidProtection.Order());

        // The part has 542 SPB registers.
        foreach (string list in new[] { "3,2", "1;2", "542" })
        {
            // A descending list, a semicolon separator and index 542, one past the last register,
            // each give exactly one error with code 200.
            HostRun invalid = Run("AlgoMx25X72F", $"{WriteProtection} --set SolidProtectionBits={list}");
            Assert.True(invalid.ValidationFailed);
            Assert.Equal(200, Assert.Single(invalid.Errors).Code);
        }
    }

    [Fact]
    public void SpbLockDownIsVerifiedAndStopsTheNextJobsClear()
    {
        HostRun lockDown = Run("AlgoMx25X72F", $"{WriteProtection} --set LockRegister=0xBF");
        Assert.True(lockDown.Passed);
        Assert.Equal(0xFFBF, lockDown.Fpga.LockRegister);

        HostRun next = Run("AlgoMx25X72F", $"--bce 3 --regions 0 --image {FlashFile} {WriteProtection}", lockDown.Fpga);
        Assert.Equal(ErrorCodes.SecurityRegisterBusy, next.Failure.ErrorCode);
        // The next job on that chip stops at the OTP protection check.
        Assert.Equal("Check OTP Protection", next.Steps.Last());

        // A part whose lock register was set otherwise fails the verify of the default selection.
        var spm = new AlgoFpgaApiv04(0x2000000, new byte[] { 0xC2, 0x20, 0x19 }) { LockRegister = 0xFFFD };
        // A preset lock register of 0xFFFD with no options fails the verify of the default
        // selection.
        Assert.Equal(ErrorCodes.ERR_EEPROM_READ_FAILED, Run("AlgoMx25X72F", "", spm).Failure.ErrorCode);
    }

    [Fact]
    public void PasswordIsWrittenAndUnlocksTheNextJobOnlyWhenRight()
    {
        HostRun protect = Run("AlgoMx25X51245G", PasswordJob + "0102030405060708");
        Assert.True(protect.Passed);
        // The password hex 01 to 08 is stored byte-reversed, and LockRegister 0xFB reads back as
        // 0xFFFB.
        Assert.Equal("08 07 06 05 04 03 02 01", protect.Fpga.CreateStringFromBuffer("", protect.Fpga.Password));
        Assert.Equal((0xFFFB, 0x80), (protect.Fpga.LockRegister, protect.Fpga.Security));

        HostRun unlocked = Run("AlgoMx25X51245G", $"--bce 3 --regions 0 --image {FlashFile} {PasswordJob}0102030405060708", protect.Fpga);
        Assert.True(unlocked.Passed);
        Assert.Equal(Flash, unlocked.Fpga.MainArray.Take(Flash.Length));

        // Changing only the last password byte to 09 is refused with DeviceProtected.
        HostRun wrong = Run("AlgoMx25X51245G", $"--bce 3 --regions 0 --image {FlashFile} {PasswordJob}0102030405060709", protect.Fpga);
        Assert.Equal(ErrorCodes.DeviceProtected, wrong.Failure.ErrorCode);

        HostRun shortPassword = Run("AlgoMx25X51245G", "--set Password=01020304050607");
        // Seven bytes instead of eight give a single InvalidArgument error.
        Assert.Equal((int)AlgoErrors.InvalidArgument, Assert.Single(shortPassword.Errors).Code);
    }

    /// <summary>
    /// Each part reports its own error code when the Software flow has no region enabled. In every
    /// row, no step runs.
    /// </summary>
    [Theory]
    [InlineData("AlgoMx25X45G", ErrorCodes.DevOperationFail)]
    [InlineData("AlgoMx25X51245G", ErrorCodes.RESOURCES)]
    [InlineData("AlgoMx25X72F", ErrorCodes.PreconditionInvalidParameterOnlyOne)]
    [InlineData("AlgoMx25Ux356", ErrorCodes.BadArguments)]
    [InlineData("AlgoMx25Lxx736", ErrorCodes.StandardInitError)]
    public void SecondFlowVerifiesTheEnabledRegionAndNeedsOne(string driver, ErrorCodes noRegion)
    {
        HostRun program = Run(driver, $"--bce 3 --regions 0 --image {FlashFile}");

        HostRun verify = Run(driver, $"--flow Software --regions 0 --image {FlashFile}", program.Fpga);
        Assert.True(verify.Passed);
        Assert.Contains("Verify region 0", verify.Steps);

        HostRun none = Run(driver, "--flow Software");
        Assert.Equal(noRegion, none.Failure.ErrorCode);
        Assert.Empty(none.Steps);
    }

    [Fact]
    public void OtpDataFlagsFromValidateDecideTheOtpProtectionCheck()
    {
        string threeRegions = $"--bce 3 --regions 0,1,2 --image {FlashFile} --image {OtpFile} --image {OtpFile}";
        // Regions 0,1,2 give 0x06 and regions 0,1 give 0x02, so region 2 accounts for the 0x04 bit
        // in these rows.
        Assert.Equal(0x06, ((AlgoMx25)Run("AlgoMx25X72F", threeRegions).Driver).OtpDataFlags);
        Assert.Equal(0x06, ((AlgoMx25)Run("AlgoMx25Lxx736", threeRegions).Driver).OtpDataFlags);
        Assert.Equal(0x02, ((AlgoMx25)Run("AlgoMx25X45G", $"--regions 0,1 --image {FlashFile} --image {OtpFile}").Driver).OtpDataFlags);

        // Customer OTP data on a part with the secured OTP locked down (LDSO) stops the job; flash data alone does not.
        var locked = new AlgoFpgaApiv04(0x2000000, new byte[] { 0xC2, 0x20, 0x19 }) { Security = 0x02 };
        // Security 0x02 with an OTP image in region 1 stops the job with DeviceProtected.
        Assert.Equal(ErrorCodes.DeviceProtected, Run("AlgoMx25X72F", $"--regions 0,1 --image {FlashFile} --image {OtpFile}", locked).Failure.ErrorCode);
        Assert.True(Run("AlgoMx25X72F", $"--bce 3 --regions 0 --image {FlashFile} --set LockDownSecuredOtp=true", locked).Passed);

        // Factory OTP data on a part with the factory lock (bit 0): only a security mask that keeps bit 0 (0x83) stops it.
        var factoryLocked = new AlgoFpgaApiv04(0x800000, new byte[] { 0xC2, 0x25, 0x37 }) { Security = 0x01 };
        // On the Ux356 the factory lock with region 2 data stops the job. On the X72F the same
        // setup still reaches the OTP protection step.
        Assert.Equal(ErrorCodes.DeviceProtected, Run("AlgoMx25Ux356", $"--regions 0,2 --image {FlashFile} --image {OtpFile}", factoryLocked).Failure.ErrorCode);
        var factoryLocked72F = new AlgoFpgaApiv04(0x2000000, new byte[] { 0xC2, 0x20, 0x19 }) { Security = 0x01 };
        Assert.Contains("Check OTP Protection", Run("AlgoMx25X72F", $"--regions 0,2 --image {FlashFile} --image {OtpFile}", factoryLocked72F).Steps);
    }
}
