/*
 * Sets, checks or captures the four status registers of a serial flash device over a QSPI command
 * interface, as one optional step that modifies the device. Run first sends Exit 4-Byte Mode. It
 * then branches on the job operation in the shared settings: Program writes each configured byte
 * and reads it back, Verify only reads and compares, and Read copies the device bytes into the
 * configurable properties. Validate checks the configured bytes against per-register usable-bit
 * masks from the same settings object and copies Status Register 3 into its Ref. A mismatch or a
 * failed command throws, which ends the step at that register.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66U1G9xG;

/// <summary>
/// The step reports itself as optional, as modifying the device and as not needing to run serially;
/// Enabled starts true and the caller can change it.
/// </summary>
[Serializable]
public class AlgoMx66U1G9xG_StatusRegister4 : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    /// <summary>
    /// Every command and read in Run goes through this interface, and so does the buffer-to-text
    /// formatting used for logging.
    /// </summary>
    private IAlgoFpgaV04 _api;

    /// <summary>
    /// Shared settings: JobOperation picks the Run branch, StatusRegisterMask4 holds one usable-bit
    /// mask per register at indexes 0 to 3, and Ref receives Status Register 3 during Validate.
    /// </summary>
    private AlgoMx25AlgorithmSettings _parms;

    public bool Optional => true;

    public string Name => "Device Register Setup";

    public bool ModifiesDevice => true;

    public bool RunSerial => false;

    public bool Enabled { get; set; }

    /// <summary>
    /// The four configured bytes are the values that Program writes and Verify expects, and that
    /// Read replaces; Validate limits them to the bits allowed by each mask.
    /// </summary>
    [Configurable("Status Register 1", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
    public byte StatusReg1 { get; set; }

    [Configurable("Status Register 2", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
    public byte StatusReg2 { get; set; }

    [Configurable("Status Register 3", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
    public byte StatusReg3 { get; set; }

    [Configurable("Status Register 4", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
    public byte StatusReg4 { get; set; }

    /// <summary>
    /// Any register not given an initial value starts at 0x00; with StatusReg2 at 0x00, Validate
    /// reports an error because bit 0x02 is clear.
    /// </summary>
    public AlgoMx66U1G9xG_StatusRegister4(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameter, byte initValue1 = 0, byte initValue2 = 0, byte initValue3 = 0, byte initValue4 = 0)
    {
        _api = api;
        _parms = parameter;
        Enabled = true;
        StatusReg1 = initValue1;
        StatusReg2 = initValue2;
        StatusReg3 = initValue3;
        StatusReg4 = initValue4;
    }

    public void Run()
    {
        // Exit 4-byte addressing before writing the status registers since we don't know the current state.
        // This avoids the "Not Authorized" status when running algos in sequence
        SQspiCommandParameters exit4CmdPars = new SQspiCommandParameters("Exit 4-Byte Mode", 0xE9, 1, 0, 0);

        // Opcode 0xE9 is sent as the command itself with no data and waitForFpgaDone false. A
        // failure stops the whole step before any status register is touched.
        spiApiResponse cmdWrResp = _api.WriteCmdFifoData(
            command: exit4CmdPars,
            addr: 0,
            wrData: Array.Empty<byte>(),
            endCommand: false,
            waitForFpgaDone: false);

        if (cmdWrResp.Fail)
        {
            throw new ViperException(ErrorCodes.SPIError, "Exit 4-byte mode Error !!! - Value: " + cmdWrResp.ResponseString);
        }

        // Only Program, Verify and Read are handled; any other operation leaves Run after the exit
        // command with no register access.
        switch (_parms.JobOperation)
        {
            case JobOperation.Program:
                {
                    //Write SR
                    SQspiCommandParameters cmdPars;
                    // Each write sends the configured byte as its only data, with endCommand and
                    // waitForFpgaDone both true. A one-byte read of the same register follows
                    // right away, so a wrong value is caught before the next register is written.
                    // Status Register 1 is written with opcode 1 and read with 0x05.
                    cmdPars = new SQspiCommandParameters("Write Status Register 1", 1, 1, 0, 1, dataDataRate: UInt32.MaxValue - 1, instructionDataRate: UInt32.MaxValue);

                    cmdWrResp = _api.WriteCmdFifoData(cmdPars, 0, new byte[] { StatusReg1 }, true, true);
                    if (cmdWrResp.Fail)
                    {
                        throw new ViperException(ErrorCodes.SPIError, $" Failed to write Status Register 1 - Status: 0x{cmdWrResp.ResponseValue:X}  ");
                    }

                    // Read device SR
                    cmdPars = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1);
                    spiApiResponse response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer);

                    // On a mismatch the exception ends Run here, and registers 2 to 4 are not
                    // written in this run.
                    if (StatusReg1 != readbuffer[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 1 - Expected: 0x{StatusReg1:X2} - Actual: 0x{readbuffer[0]:X2} ");
                    }

                    //Write SR
                    cmdPars = new SQspiCommandParameters("Write Status Register 2", 0x31, 1, 0, 1, dataDataRate: UInt32.MaxValue - 1, instructionDataRate: UInt32.MaxValue);

                    cmdWrResp = _api.WriteCmdFifoData(cmdPars, 0, new byte[] { StatusReg2 }, true, true);
                    if (cmdWrResp.Fail)
                    {
                        throw new ViperException(ErrorCodes.SPIError, $" Failed to write Status Register 2 - Status: {cmdWrResp.ResponseValue:X}  ");
                    }

                    // Read device SR
                    cmdPars = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer1);

                    if (StatusReg2 != readbuffer1[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 2 - Expected: 0x{StatusReg2:X2} - Actual: 0x{readbuffer1[0]:X2} ");
                    }

                    //Write SR
                    cmdPars = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 0, 1, dataDataRate: UInt32.MaxValue - 1, instructionDataRate: UInt32.MaxValue);

                    cmdWrResp = _api.WriteCmdFifoData(cmdPars, 0, new byte[] { StatusReg3 }, true, true);
                    if (cmdWrResp.Fail)
                    {
                        throw new ViperException(ErrorCodes.SPIError, $" Failed to write Status Register 3 - Status: {cmdWrResp.ResponseValue:X}  ");
                    }

                    // Read device SR
                    cmdPars = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer2);

                    if (StatusReg3 != readbuffer2[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 3 - Expected: 0x{StatusReg3:X2} - Actual: 0x{readbuffer2[0]:X2} ");
                    }

                    //Write SR
                    cmdPars = new SQspiCommandParameters("Write Status Register 4", 0xBF, 1, 0, 1, dataDataRate: UInt32.MaxValue - 1, instructionDataRate: UInt32.MaxValue);

                    // Status Register 4 uses its own write and read opcodes, 0xBF and 0xBE, in the
                    // same write-then-read pattern as the 0x31/0x35 and 0x11/0x15 pairs of
                    // registers 2 and 3.
                    cmdWrResp = _api.WriteCmdFifoData(cmdPars, 0, new byte[] { StatusReg4 }, true, true);
                    if (cmdWrResp.Fail)
                    {
                        throw new ViperException(ErrorCodes.SPIError, $" Failed to write Status Register 4 - Status: {cmdWrResp.ResponseValue:X}  ");
                    }

                    // Read device SR
                    cmdPars = new SQspiCommandParameters("Read Status Register 4", 0xBE, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer3);

                    if (StatusReg4 != readbuffer3[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 4 - Expected: 0x{StatusReg4:X2} - Actual: 0x{readbuffer3[0]:X2} ");
                    }
                    // The read-back bytes are logged only after all four registers have matched,
                    // so a failure at any register leaves no log lines from this branch.
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", readbuffer));
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", readbuffer1));
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", readbuffer2));
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 4 value from device: ", readbuffer3));

                    break;
                }
            // Verify reads the same four registers with the same opcodes as the Program read-back,
            // writes nothing, and throws on the first byte that differs from the configured value.
            case JobOperation.Verify:
                {
                    // Read device SR
                    SQspiCommandParameters cmdPars = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1);
                    spiApiResponse response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer);

                    if (StatusReg1 != readbuffer[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 1 - Expected: 0x{StatusReg1:X2} - Actual: 0x{readbuffer[0]:X2} ");
                    }

                    // Read device SR
                    cmdPars = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer1);

                    if (StatusReg2 != readbuffer1[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 2 - Expected: 0x{StatusReg2:X2} - Actual: 0x{readbuffer1[0]:X2} ");
                    }

                    // Read device SR
                    cmdPars = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer2);

                    if (StatusReg3 != readbuffer2[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 3 - Expected: 0x{StatusReg3:X2} - Actual: 0x{readbuffer2[0]:X2} ");
                    }

                    // Read device SR
                    cmdPars = new SQspiCommandParameters("Read Status Register 4", 0xBE, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer3);

                    if (StatusReg4 != readbuffer3[0])
                    {
                        throw new ViperException(ErrorCodes.SPIError, $"Status Register 4 - Expected: 0x{StatusReg4:X2} - Actual: 0x{readbuffer3[0]:X2} ");
                    }
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", readbuffer));
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", readbuffer1));
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", readbuffer2));
                    Logger.Info(_api.CreateStringFromBuffer("Status Register 4 value from device: ", readbuffer3));

                    break;
                }
            // In Read mode no comparison is made. The chip's values overwrite the configured
            // properties, so a later Verify or Program works on what was read.
            case JobOperation.Read:
                {
                    // Reads all four registers back to back and logs each byte before storing any
                    // of them, so the properties change only after every read has returned its
                    // buffer.
                    SQspiCommandParameters cmdPars;
                    cmdPars = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1);
                    spiApiResponse response;
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer);
                    cmdPars = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer1);
                    cmdPars = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer2);
                    cmdPars = new SQspiCommandParameters("Read Status Register 4", 0xBE, 1, 0, 1);
                    response = _api.ReadDataFifo(cmdPars, 0, 1, 1, out byte[] readbuffer3);

                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register 1: ", readbuffer));
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register 2: ", readbuffer1));
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register 3: ", readbuffer2));
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register 4: ", readbuffer3));

                    StatusReg1 = readbuffer[0];
                    StatusReg2 = readbuffer1[0];
                    StatusReg3 = readbuffer2[0];
                    StatusReg4 = readbuffer3[0];

                    break;
                }
        }
    }

    /// <summary>
    /// Runs every check rather than stopping at the first one, adding one DriverValidationError per
    /// failed check. A single bad StatusReg2 can therefore produce two errors: one from its mask
    /// and one from bit 0x02.
    /// </summary>
    public bool Validate(Collection<DriverValidationError> errors)
    {
        bool fail = false;

        // A value passes only if all of its set bits lie inside the mask. For example, with mask
        // 0x7C and value 0x83, 0x83 | 0x7C is 0xFF, not 0x7C, so the check fails; value 0x04 gives
        // 0x7C and passes.
        if ((StatusReg1 | _parms.StatusRegisterMask4[0]) != _parms.StatusRegisterMask4[0])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask4[0]:X2} "));
            fail = true;
        }

        if ((StatusReg2 | _parms.StatusRegisterMask4[1]) != _parms.StatusRegisterMask4[1])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask4[1]:X2} "));
            fail = true;
        }

        if ((StatusReg3 | _parms.StatusRegisterMask4[2]) != _parms.StatusRegisterMask4[2])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, $"Invalid value in Status Register 3 - Value:0x{StatusReg3:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask4[2]:X2} "));
            fail = true;
        }

        if ((StatusReg4 | _parms.StatusRegisterMask4[3]) != _parms.StatusRegisterMask4[3])
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, $"Invalid value in Status Register 4 - Value:0x{StatusReg4:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask4[3]:X2} "));
            fail = true;
        }

        // Unlike the mask checks, this one requires bit 0x02 of StatusReg2 to be set: 0x02 and
        // 0x03 pass, while 0x00 and 0x01 fail.
        if ((StatusReg2 & 0x02) != 0x02)
        {
            errors.Add(new DriverValidationError((int)ErrorCodes.InvalidData, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Already programmed bits:0x{0x02:X2} "));
            fail = true;
        }

        // * Save data in Algo object *
        _parms.Ref.StatusReg3 = StatusReg3;

        // Returns true when at least one check failed; the StatusReg3 copy into Ref above happens
        // whether or not the checks passed.
        return fail;
    }

    /// <summary>
    /// Adds no errors and reports no failure.
    /// </summary>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    #region Currently unused Viper methods

    // The below are not currently used by Viper. We'll keep them sort of empty.

    public byte[] GetData(byte[] dat)
    {
        // These four members only satisfy the interfaces; each one returns null whatever the
        // input.
        return null;
    }

    public byte[] PutData(byte[] dat)
    {
        return null;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }

    #endregion
}
