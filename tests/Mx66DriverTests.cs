/*
 * Runs each driver job through HostJobs.Run and checks the result against an AlgoFpgaApiv04 chip:
 * pass or failure, error codes, messages, queued operations, recorded steps, chip dumps and the
 * chip's own registers and arrays. Several tests pass one run's Fpga into the next run, so later
 * jobs see the OTP, registers and protection that earlier jobs left behind. Queued reduces the
 * driver's operation queue to names so that orderings can be compared as string arrays. Chip
 * supplies parts whose ID or register layout differs, and returns null for every other driver so
 * that Run picks the chip. The image files are written once by Save from fixed byte patterns held
 * in static fields.
 */
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoFoundation;
using HostExample;
using Xunit;
using static Tests.HostJobs;

namespace Tests;

/// <summary>
/// The jobs of the AlgoMx66LxG45J, AlgoMx66UW, AlgoMx66X45G, AlgoMx66Xxx59G and AlgoMx25U79G drivers, each run through
/// the host example's runner on the FPGA stand-in.
/// </summary>
public class Mx66DriverTests
{
    private const string Lx = "AlgoMx66LxG45J";
    private const string Uw = "AlgoMx66UW";
    private const string X45G = "AlgoMx66X45G";
    private const string Xxx59G = "AlgoMx66Xxx59G";
    private const string U79G = "AlgoMx25U79G";
    /// <summary>
    /// Each byte is index * 11 + 3 cut to its low eight bits. For example, index 0 gives 3, and
    /// index 24 gives 267, which is stored as 11.
    /// </summary>
    private static readonly byte[] Flash = Enumerable.Range(0, 1000).Select(index => (byte)(index * 11 + 3)).ToArray();
    /// <summary>
    /// Each byte is the index XOR 0x3C, cut to a byte, so index 0x3C gives 0 and index 0 gives
    /// 0x3C.
    /// </summary>
    private static readonly byte[] OtpData = Enumerable.Range(0, 512).Select(index => (byte)(index ^ 0x3C)).ToArray();
    /// <summary>
    /// Static initialisers run in text order, so Flash and OtpData are filled before Save writes
    /// them. Moving these lines above the arrays would hand Save a null array.
    /// </summary>
    private static readonly string FlashFile = Save(Flash);
    private static readonly string OtpFile = Save(OtpData);
    /// <summary>
    /// The reversed copy makes the factory area's bytes differ from the customer area's, so an
    /// assertion can tell which image landed where.
    /// </summary>
    private static readonly byte[] FactoryOtpData = OtpData.Reverse().ToArray();
    private static readonly string FactoryOtpFile = Save(FactoryOtpData);
    /// <summary>
    /// Sixteen hex digits give eight password bytes, 01 to 08. The password tests expect the chip
    /// to hold them in reverse order, 08 down to 01.
    /// </summary>
    private const string PasswordOptions = "--set Password=0102030405060708";

    /// <summary>
    /// A named operation is shown by its class name. An entry with no operation (a region step) is
    /// shown as its type followed by its regions, for example "Program(0,1)".
    /// </summary>
    private static string[] Queued(HostRun run)
    {
        return run.Queue.Select(entry => entry.Operation?.GetType().Name ?? $"{entry.Type}({string.Join(",", entry.Regions)})").ToArray();
    }

    /// <summary>
    /// The MX66L1G59G's and MX25U51279G's configuration register shows 4-byte mode in bit 5, and the MX66L1G59G's lock
    /// register reads 0xF7 from the factory (bit 3 clear); the others fit the runner's new chip.
    /// </summary>
    private static AlgoFpgaApiv04 Chip(string driver)
    {
        // C# switch expression. Only the Xxx59G and U79G drivers get a chip built here; every
        // other driver gets null.
        return driver switch
        {
            Xxx59G => new AlgoFpgaApiv04(0x8000000, new byte[] { 0xC2, 0x26, 0x1B }) { LockRegister = 0xFFF7, FourByteModeBit = 0x20 },
            U79G => new AlgoFpgaApiv04(0x4000000, new byte[] { 0xC2, 0x95, 0x3A }) { FourByteModeBit = 0x20 },
            _ => null,
        };
    }

    /// <summary>
    /// The regions string serves twice: as the --regions argument, and as the region list expected
    /// inside the Program and Verify steps.
    /// </summary>
    [Theory]
    [InlineData(Lx, "0,1,2")]
    [InlineData(Uw, "0,1")]
    [InlineData(X45G, "0,1,2")]
    [InlineData(U79G, "0,1")]
    public void ProgramJobWritesTheFlashAndOtpRegions(string driver, string regions)
    {
        // Maps region 0 to FlashFile, region 1 to OtpFile and any other region to FactoryOtpFile,
        // keeping the given order. For example, "0,1,2" yields three --image options.
        string images = string.Join(" ", regions.Split(',').Select(region => $"--image {(region == "0" ? FlashFile : region == "1" ? OtpFile : FactoryOtpFile)}"));
        HostRun run = Run(driver, $"--bce 1 --regions {regions} {images}", Chip(driver));

        Assert.True(run.Passed);
        // The filter keeps region steps (they contain '(') and operations whose names end in
        // "Erase". With --bce 1 only the erase comes before Program and Verify.
        Assert.Equal(new[] { "AlgoMx25X35FErase", $"Program({regions})", $"Verify({regions})" }, Queued(run).Where(step => step.Contains('(') || step.EndsWith("Erase")));
        Assert.Equal(Flash, run.Fpga.MainArray.Take(Flash.Length));
        Assert.Equal(OtpData, run.Fpga.Otp.Take(OtpData.Length));
        // The factory area is the second 4k-bit area, 512 bytes in, whatever the OTP page size.
        Assert.Equal(regions.EndsWith('2') ? FactoryOtpData : Enumerable.Repeat((byte)0xFF, 512), run.Fpga.Otp.Skip(0x200).Take(512));
    }

    [Fact]
    public void X45GOtpRegionsAreProgrammedVerifiedReadAndBlankChecked()
    {
        // Both images are OtpFile, so the factory area (region 2) also receives OtpData. That is
        // why the check on the next line compares it with OtpData.
        HostRun blank = Run(X45G, $"--bce 4 --regions 1,2 --image {OtpFile} --image {OtpFile}");
        Assert.True(blank.Passed);
        // [5..10] skips the first five queued operations and compares the next five: blank check,
        // erase, erase verify, program and verify, each on regions 1 and 2.
        Assert.Equal(new[] { "BlankCheck(1,2)", "AlgoMx25X35FErase", "EraseVerify(1,2)", "Program(1,2)", "Verify(1,2)" }, Queued(blank)[5..10]);
        // The factory area lies two OTP pages behind the customer area; the dump reads each back.
        Assert.Equal(OtpData, blank.Fpga.Otp.Skip(0x200).Take(OtpData.Length));
        // The dump line shows region 2's first 16 bytes, formatted by CreateStringFromBuffer with
        // an empty prefix.
        Assert.Contains($"Region 2 4k-bit Factory OTP Area: {blank.Fpga.CreateStringFromBuffer("", OtpData[..16])}", blank.ChipDump);

        // The same chip now holds written OTP, so a blank check of region 1 must fail.
        HostRun notBlank = Run(X45G, "--bce 2 --regions 1", blank.Fpga);
        Assert.Equal(ErrorCodes.BlankCheckFailed, notBlank.Failure.ErrorCode);
        Assert.Contains("OTP BlankCheck", notBlank.Failure.Message);

        // Verifies region 1 against the first 512 bytes of Flash. These differ from the OtpData
        // already on the chip.
        HostRun changed = Run(X45G, $"--job 1 --regions 1 --image {Save(Flash[..512])}", blank.Fpga);
        Assert.Equal(ErrorCodes.VERIFY_ERROR, changed.Failure.ErrorCode);
        Assert.Contains("OTP Verify", changed.Failure.Message);
    }

    /// <summary>
    /// Each configurationRegister2 value leaves the part in an octal mode. The job can pass only if
    /// the driver brings the part back to SPI first.
    /// </summary>
    [Theory]
    [InlineData(Uw, 0xFE, "--set DeviceMode=StrOpiDeviceMode")]
    [InlineData(Uw, 0xF5, "--set DeviceMode=DtrOpiDeviceMode --set EnableParityChecking=true")]
    [InlineData(X45G, 0xFD, "--set DeviceMode=DtrOpiDeviceMode")]
    public void PartStuckInOctalModeIsBroughtBackToSpi(string driver, byte configurationRegister2, string deviceMode)
    {
        // The first run only supplies a chip the driver accepts. Its register 2 is then forced
        // into the octal value.
        var chip = Run(driver, "--job 1").Fpga;
        chip.ConfigurationRegister2 = configurationRegister2;

        HostRun run = Run(driver, $"--job 1 {deviceMode}", chip);

        Assert.True(run.Passed);
        // The register keeps its value after the run, so the recovery does not rewrite the part's
        // mode setting.
        Assert.Equal(configurationRegister2, chip.ConfigurationRegister2);
    }

    [Theory]
    [InlineData(Uw, ErrorCodes.IdCheckError)]
    [InlineData(X45G, ErrorCodes.DEVICE_NOT_RESPONDING)]
    public void PartThatNeverAnswersStopsAfterEveryRecovery(string driver, ErrorCodes code)
    {
        // A part whose ID bytes match neither driver, with register 2 showing an octal value.
        // Every recovery attempt therefore still reads a wrong ID.
        var otherPart = new AlgoFpgaApiv04(0x1000000, new byte[] { 0xC2, 0x84, 0x38 }) { ConfigurationRegister2 = 0xFD };

        HostRun run = Run(driver, "--job 1", otherPart);

        // Both drivers give the same "Incorrect ID" message but report it with different error
        // codes.
        Assert.Equal(code, run.Failure.ErrorCode);
        Assert.Contains("Incorrect ID", run.Failure.Message);
        // Only Power Up and Dummy Read are recorded, so no later step runs after the failed
        // recoveries.
        Assert.Equal(new[] { "Power Up", "Dummy Read" }, run.Steps);
    }

    [Theory]
    [InlineData(Uw, ErrorCodes.InvalidArgument)]
    [InlineData(X45G, ErrorCodes.FileNotLoaded)]
    public void StatusAndConfigurationRegistersIncludingTheOneTimeDeviceModeAndParity(string driver, ErrorCodes refusedCode)
    {
        // The same option string sets the registers and then, with --job 1, verifies them on the
        // same chip.
        const string Registers = "--set StatusReg=0x3C --set ToggleProtection=true --set EnableParityChecking=true --set DeviceMode=StrOpiDeviceMode";
        HostRun set = Run(driver, Registers);
        Assert.True(set.Passed);
        // The tuple checks status, configuration bit 3 and register 2 in one comparison.
        Assert.Equal((0x3C, 0x08, 0xF6), (set.Fpga.Status, set.Fpga.Configuration & 0x08, set.Fpga.ConfigurationRegister2));
        Assert.True(Run(driver, $"--job 1 {Registers}", set.Fpga).Passed);

        // Device mode and parity are one-time settings. Asking for another mode on a part already
        // set is refused, with an error code that depends on the driver.
        HostRun otherMode = Run(driver, "--set DeviceMode=DtrOpiDeviceMode --set EnableParityChecking=true", set.Fpga);
        Assert.Equal(refusedCode, otherMode.Failure.ErrorCode);
        Assert.EndsWith("Device default mode: STR OPI", otherMode.Failure.Message);

        // Leaving out parity is refused as well, because parity was already enabled on this chip.
        HostRun noParity = Run(driver, "--set DeviceMode=StrOpiDeviceMode", set.Fpga);
        Assert.Equal(refusedCode, noParity.Failure.ErrorCode);
        Assert.Contains("Parity checking (OTP) is already enabled", noParity.Failure.Message);

        // 0x40 lies outside the usable status mask 0x3C, so the run stops at validation with
        // exactly one error.
        HostRun outsideMask = Run(driver, "--set StatusReg=0x40");
        Assert.True(outsideMask.ValidationFailed);
        Assert.Contains("Usable bit Mask:0x3C", Assert.Single(outsideMask.Errors).Message);
    }

    [Theory]
    [InlineData(X45G)]
    [InlineData(Uw)]
    public void StatusAndConfigsWriteTheDeviceModeOfTheCurrentSettingsToTheNextPart(string driver)
    {
        HostRun set = Run(driver, "--set DeviceMode=StrOpiDeviceMode");
        // Found by name suffix because each driver has its own StatusAndConfigs class. Single
        // throws if there is not exactly one.
        IRun registers = set.Driver.PostRegionOperations.Single(operation => operation.GetType().Name.EndsWith("StatusAndConfigs"));
        var deviceMode = registers.GetType().GetProperty("DeviceMode");
        // Reflection sets DeviceMode to DefaultDeviceMode on the operation left over from the
        // earlier job.
        deviceMode.SetValue(registers, Enum.Parse(deviceMode.PropertyType, "DefaultDeviceMode"));
        set.Fpga.ConfigurationRegister2 = 0xFF;
        // The part is powered up again before the operation runs on its own, outside any job.
        set.Driver.PowerUp.Run();

        registers.Run();
        // Register 2 stays 0xFF, so the operation wrote the DefaultDeviceMode now in its property,
        // not the StrOpi mode of the job that built it.
        Assert.Equal(0xFF, set.Fpga.ConfigurationRegister2);
    }

    [Fact]
    public void FastBootRegisterIsSetAndVerifiedAndTakesFourBytes()
    {
        // The hex string is stored on the chip as bytes in written order: FF FF 00 F9.
        HostRun set = Run(X45G, "--set FastBootRegister=FFFF00F9");
        Assert.True(set.Passed);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0xF9 }, set.Fpga.FastBoot);
        Assert.True(Run(X45G, "--job 1 --set FastBootRegister=FFFF00F9", set.Fpga).Passed);
        // Verifying without the option, against a chip that holds a set register, fails with a
        // read error code.
        Assert.Equal(ErrorCodes.ERR_EEPROM_READ_FAILED, Run(X45G, "--job 1", set.Fpga).Failure.ErrorCode);

        // A read the part refuses (its supply is off after the job) stops the verify and the read-back alike.
        var fastBoot = set.Driver.PostRegionOperations.OfType<Mx25X35F.AlgoMx25X35FFastBootRegister>().Single();
        // The queue is rebuilt for Verify, first in the Unit flow with no regions and then in the
        // Software flow with region 0. The same operation must throw in both.
        set.Driver.JobProcessEnum = JobProcess.Verify;
        set.Driver.ConstructOperationQueue(ExecutionFlowType.Unit, null);
        Assert.Contains("Failed to read FastBoot Register", Assert.Throws<ViperExceptions.ViperException>(fastBoot.Run).Message);
        set.Driver.ConstructOperationQueue(ExecutionFlowType.Software, new[] { 0 });
        Assert.Contains("Failed to read FastBoot Register", Assert.Throws<ViperExceptions.ViperException>(fastBoot.Run).Message);

        // Six hex digits give three bytes, which validation rejects.
        HostRun threeBytes = Run(X45G, "--set FastBootRegister=FFFF00");
        Assert.True(threeBytes.ValidationFailed);
        Assert.Contains("must be 4 bytes", Assert.Single(threeBytes.Errors).Message);
    }

    /// <summary>
    /// Uw and X45G reach password protection through LockRegister with write-protect selection and
    /// a status value. Xxx59G uses ProtectionModeSelection instead.
    /// </summary>
    [Theory]
    [InlineData(Uw, "--set WriteProtectionSelect=true --set StatusReg=0x3C --set LockRegister=PasswordProtectionMode", ErrorCodes.DeviceProtected)]
    [InlineData(X45G, "--set WriteProtectionSelect=true --set StatusReg=0x3C --set LockRegister=PasswordProtectionMode", ErrorCodes.WAFER_INSERTION_ERROR)]
    [InlineData(Xxx59G, "--set ProtectionModeSelection=PasswordProtectionMode", ErrorCodes.StandardAlgorithmFailVerifyCommonPostMfg)]
    public void PasswordProtectionIsSetThenUnlockedOnlyByThePassword(string driver, string options, ErrorCodes wrongPasswordCode)
    {
        // Chip(driver) is null except for Xxx59G, which needs its own ID and lock register value.
        HostRun set = Run(driver, $"{options} {PasswordOptions}", Chip(driver));
        Assert.True(set.Passed);
        Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, set.Fpga.Password);
        // Setting password protection clears bit 2 of the lock register.
        Assert.Equal(0, set.Fpga.LockRegister & 0x04);

        // After power-up the solid protection bits stay locked until the next job unlocks them with the password.
        HostRun unlocked = Run(driver, $"{options} {PasswordOptions}", set.Fpga);
        Assert.True(unlocked.Passed);
        // The dump's second line shows the stored lock value with bit 6 (0x40) set after the
        // correct password.
        Assert.Contains($" - Lock 0x{set.Fpga.LockRegister | 0x40:X4} ", unlocked.ChipDump[1]);

        // Only the last password byte differs: 09 instead of 08.
        HostRun wrong = Run(driver, $"{options} --set Password=0102030405060709", set.Fpga);
        Assert.Equal(wrongPasswordCode, wrong.Failure.ErrorCode);
        // With the wrong password, the dump shows the lock value with bit 6 cleared.
        Assert.Contains($" - Lock 0x{set.Fpga.LockRegister & ~0x40:X4} ", wrong.ChipDump[1]);
    }

    [Fact]
    public void Xxx59GErasesOutsideQpiAndReportsTheSecuredOtpAsUniqueId()
    {
        AlgoFpgaApiv04 chip = Chip(Xxx59G);
        // OtpData goes to OTP offset 0, where the job later reads it back as the unique ID.
        OtpData.CopyTo(chip.Otp, 0);
        HostRun run = Run(Xxx59G, $"--bce 1 --regions 0 --image {FlashFile}", chip);

        Assert.True(run.Passed);
        // The first 14 queued operations. EnableSpiOrQpi brackets the erase and the program/verify
        // pair, and the OTP read comes after Verify.
        Assert.Equal(new[] { "AlgoMx25X35FDummyRead", "IdCheckOperation", "AlgoMx66Xxx59G4ByteAddress", "AlgoMx25X35FClearStatusAndConfig", "AlgoMx66Xxx59GClearDpb",
                             "AlgoMx66Xxx59GEnableSpiOrQpi", "AlgoMx66Xxx59GEnableSpiOrQpi", "AlgoMx25X35FErase", "AlgoMx66Xxx59GEnableSpiOrQpi", "Program(0)", "Verify(0)",
                             "AlgoMx66Xxx59GEnableSpiOrQpi", "AlgoMx66Xxx59GReadOtpData", "AlgoMx66Xxx59G4ByteAddress" }, Queued(run)[..14]);
        Assert.Equal(Flash, chip.MainArray.Take(Flash.Length));
        Assert.EndsWith("QPI off", run.ChipDump[1]);
        // Configuration ends at 0x07 after this job.
        Assert.Equal(0x07, chip.Configuration);
        // Doubled braces are literal braces in the interpolated string. The lower half of the
        // unique ID must begin with the first four OTP bytes.
        Assert.StartsWith($"{{\"SchemaVersion\":1,\"UniqueId\":{{\"Lower\":\"{chip.CreateStringFromBuffer("", OtpData[..4])} ", run.DeviceInfo);
        Assert.Contains("\"Upper\":\"FF FF", run.DeviceInfo);

        // A part that fails the ID check leaves no unique ID to report.
        HostRun wrongId = Run(Xxx59G, "--job 1", new AlgoFpgaApiv04(0x8000000, new byte[] { 0xC2, 0x26, 0x1A }));
        // The last ID byte is 0x1A instead of 0x1B, so the ID check fails.
        Assert.Equal(ErrorCodes.IdCheckError, wrongId.Failure.ErrorCode);
        // DeviceInfoFailure holds the exception raised while building device info; here it must be
        // a NullReferenceException.
        Assert.IsType<NullReferenceException>(wrongId.DeviceInfoFailure);
    }

    [Fact]
    public void Xxx59GRefusesAnImageStartingInABlockWhoseSpbIsSet()
    {
        AlgoFpgaApiv04 chip = Chip(Xxx59G);
        // Sets the solid protection bit of the block at address 0, where the flash image starts.
        chip.SolidProtection.Add(0);

        HostRun refused = Run(Xxx59G, $"--bce 1 --regions 0 --image {FlashFile}", chip);
        Assert.Equal(ErrorCodes.PROGRAM_COMPLETE_FAILURE, refused.Failure.ErrorCode);
        // The locked block's address is printed as eight hex digits.
        Assert.Contains("Locked Block Address: 00000000", refused.Failure.Message);
        // The refusal comes before any erase step is recorded.
        Assert.DoesNotContain("Erase", refused.Steps);

        // The same chip then passes a blank-check-erase job whose SolidProtectionBits option is 0.
        Assert.True(Run(Xxx59G, "--bce 1 --set SolidProtectionBits=0", chip).Passed);
    }

    [Fact]
    public void U79GSetsFourByteModeFastBootPasswordAndSpbLockDown()
    {
        const string Options = "--set FastBootRegister=FFFFFFF1 --set LockRegister=LockDownSpb " + PasswordOptions;
        HostRun set = Run(U79G, $"--bce 1 --regions 0 --image {FlashFile} {Options}", Chip(U79G));

        Assert.True(set.Passed);
        // The third queued operation is the Xxx59G 4-byte address class, which the U79G driver
        // also queues.
        Assert.Equal("AlgoMx66Xxx59G4ByteAddress", Queued(set)[2]);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xF1 }, set.Fpga.FastBoot);
        Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, set.Fpga.Password);
        // With LockDownSpb, the lock register reads 0xFFBF, which is 0xFFFF with bit 6 cleared.
        Assert.Equal(0xFFBF, set.Fpga.LockRegister);
        Assert.True(Run(U79G, $"--job 1 --regions 0 --image {FlashFile} {Options}", set.Fpga).Passed);

        // The same options with a password whose last byte is 09 fail at the password register
        // verify.
        HostRun otherPassword = Run(U79G, "--job 1 --set FastBootRegister=FFFFFFF1 --set LockRegister=LockDownSpb --set Password=0102030405060709", set.Fpga);
        Assert.Equal(ErrorCodes.TestFailure, otherPassword.Failure.ErrorCode);
        Assert.Contains("Verify Password Register", otherPassword.Failure.Message);

        // The 4-byte mode check reads configuration register bit 5.
        HostRun otherBit = Run(U79G, "--job 1", new AlgoFpgaApiv04(0x4000000, new byte[] { 0xC2, 0x95, 0x3A }) { FourByteModeBit = 0x01 });
        // The chip reports 4-byte mode in bit 0, so the driver's bit 5 check fails.
        Assert.Equal(ErrorCodes.SEND_DATA_COMMAND_ERROR, otherBit.Failure.ErrorCode);
        Assert.Contains("Activate 4-byte mode Error", otherBit.Failure.Message);
    }

    [Theory]
    [InlineData(Lx, ErrorCodes.FunctionInvalidParameters)]
    [InlineData(Uw, ErrorCodes.InternalException)]
    [InlineData(X45G, ErrorCodes.ILLEGAL_ARGUMENT)]
    [InlineData(Xxx59G, null)]
    [InlineData(U79G, ErrorCodes.FatalAlgoError)]
    public void SecondFlowVerifiesTheEnabledRegionsAndMostDriversNeedOne(string driver, ErrorCodes? noRegionCode)
    {
        // A program job first fills region 0; the Software flow then verifies it on the same chip.
        AlgoFpgaApiv04 chip = Run(driver, $"--bce 1 --regions 0 --image {FlashFile}", Chip(driver)).Fpga;

        HostRun verify = Run(driver, $"--flow Software --regions 0 --image {FlashFile}", chip);
        Assert.True(verify.Passed);
        Assert.Contains("Verify region 0", verify.Steps);

        // Flipping bit 6 of byte 0x10 makes the next verify mismatch.
        chip.MainArray[0x10] ^= 0x40;
        Assert.Equal(ErrorCodes.VERIFY_ERROR, Run(driver, $"--flow Software --regions 0 --image {FlashFile}", chip).Failure.ErrorCode);

        HostRun noRegion = Run(driver, "--flow Software", chip);
        // Failure?. gives null when the run passes, which is the expected result for Xxx59G (null
        // in the data row).
        Assert.Equal(noRegionCode, noRegion.Failure?.ErrorCode);
        // No queued entry may carry regions; an entry with null Regions counts as none.
        Assert.DoesNotContain(noRegion.Queue, entry => entry.Regions?.Length > 0);
    }
}
