/*
 * Reads the device's 16-byte unique ID and logs it, then switches the device to 4-byte addressing
 * and confirms the switch through bit 0 of Status Register 3. Each command result is checked
 * before the next step, and any failure throws. As a result, the device is put into 4-byte mode
 * only after the ID read has succeeded. The status-register step in this document sends Exit
 * 4-Byte Mode before its own commands, which undoes this state.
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

[Serializable]
public class AlgoMx66U1G9xG_UniqueID : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    private IAlgoFpgaV04 _api;

    private AlgoMx25AlgorithmSettings _parms;

    public bool Optional => true;

    public bool Enabled { get; set; }

    public string Name => "Unique ID";

    public bool ModifiesDevice => true;

    public bool RunSerial => false;

    public AlgoMx66U1G9xG_UniqueID(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
    {
        _api = api;
        _parms = parms;
        Enabled = true;
    }

    public void Run()
    {
        // Read Unique ID Instruction
        SQspiCommandParameters rdCmdPars = new SQspiCommandParameters("Read Unique ID", 0x4B, 1, 0, 1, 0, 0, 32);
        // Asks for 16 bytes; a failed response or any other returned length throws, so only a full
        // 16-byte ID is logged, as hyphen-separated hex pairs such as 0A-1B-...
        spiApiResponse response = _api.ReadDataFifo(rdCmdPars, 0, 1, 16, out byte[] readbuffer);

        //Test the results of the fifo read.
        if (response.Fail)
        {
            throw new ViperException(ErrorCodes.SerialReadFPGADefaultError, "Fail to Read Unique ID");
        }
        else if (readbuffer.Length != 16)
        {
            throw new ViperException(ErrorCodes.FPGADataLengthMismatch, $"Unexpected Unique ID Length: {readbuffer.Length}");
        }

        Logger.Info("Unique ID: " + BitConverter.ToString(readbuffer));


        // Write Enable 4-Byte Mode
        SQspiCommandParameters enter4ByteCmdPars = new SQspiCommandParameters("Enter 4-byte Mode", 0xB7, 1, 0, 0, dataDataRate: 0xFE, instructionDataRate: 0xFF);
        // Sent with no data, endCommand false and waitForFpgaDone true; a failure stops Run before
        // the status check.
        spiApiResponse cmdWrResp = _api.WriteCmdFifoData(enter4ByteCmdPars, 0, Array.Empty<byte>(), false, true);

        if (cmdWrResp.Fail)
        {
            throw new ViperException(ErrorCodes.SPIError, "Activate 4-byte mode Error !!! - Value: " + cmdWrResp.ResponseString);
        }

        //Check if 4-Byte Mode is enabled
        SQspiCommandParameters rdStatus3CmdPars = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 0, 1);
        spiApiResponse rdregResp = _api.ReadDataFifo(rdStatus3CmdPars, 0, 1, 1, out byte[] data);

        // Only bit 0 is tested: a read of 0x03 passes, while 0x02 fails and the message shows the
        // masked value as 00.
        if (rdregResp.Fail)
        {
            throw new ViperException(ErrorCodes.SerialReadFPGADefaultError, "Read Configuration Register Error !!! - Value: " + rdregResp.ResponseString);
        }
        else if ((data[0] & 0x1) != 0x1)
        {
            throw new ViperException(ErrorCodes.SPIError, $" 4-byte mode Error !!! - Expected Value: 0x01, Actual Value: {data[0] & 0x1:X2}");
        }
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        // Returns false and adds no errors, since this step has no configurable properties to
        // check.
        return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    // Unused members

    public byte[] GetData(byte[] dat)
    {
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
}
