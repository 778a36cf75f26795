/*
 * Programs and verifies a device's secured OTP area through the FPGA API, one page-sized slice at
 * a time. Both operations follow the same order. BeginRange sends the enter command 0xB1,
 * BeginWrite and EndWrite run once per multi-slice batch to start and complete the transfer, and
 * EndRange sends the exit command 0xC1. Each slice's device offset is its SliceOffset plus the
 * page offset given at construction. Any failed API response becomes a ViperException, ending the
 * operation at that step.
 */
using System;
using System.Collections.ObjectModel;

using AlbeRo.Logger;

using AlgoFoundation;
using AlgoApi;
using AlgoDioBase;

using AlbeRo.Viper.DriverInterface.Driver;

using ViperExceptions;


namespace Mx25X35F.AlgoMx66X45G
{
    [Serializable]
    public class OtpWriteOperation : IConsumeData
    { 
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private bool enabled = true;

        private AlgoMx66X45GAlgorithmSettings _parms;
        private AlgoFpgaApiv04 _api;
        private SQspiCommandParameters _writeCommand;

        /// <summary>
        /// Added to every slice offset; with memPageOffset 4, a slice at offset 2 is sent to offset
        /// 6.
        /// </summary>
        private uint _memOffset;

        public string Name => "Program";
        public bool Optional => true;
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }
        public bool ModifiesDevice => true;

        /// <summary>
        /// A slice is one OTP page, matching the page size passed twice to BeginWriteData.
        /// </summary>
        public long SliceSize => _parms.OtpPageSize;

        public OtpWriteOperation(AlgoFpgaApiv04 api, 
                                 AlgoMx66X45GAlgorithmSettings parameters, 
                                 SQspiCommandParameters writeCommand, 
                                 uint memPageOffset) : base()
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _memOffset = memPageOffset;
            enabled = true;
        } // end Constructor

        /// <summary>
        /// Sends 0xB1 with address 0 and no data bytes before any page of the range is programmed;
        /// a failure throws with VERIFY_ERROR.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            SQspiCommandParameters beginCmd = new SQspiCommandParameters("Enter Secured OTP", 0xB1, 1, 1, 1, 0, 0, 0);
            spiApiResponse writeResp = _api.WriteCmdFifoData(beginCmd, 0, new byte[0]);
            if (writeResp.Fail)
                throw new ViperException(ErrorCodes.VERIFY_ERROR, " Failed to enter secured OTP area - Status: " + writeResp.ResponseString);
        }
        public void BeginWrite(IMultiSlice slice)
        {
            // Starts programming NumberOfSlices pages at SliceOffset plus _memOffset. The error
            // message shows SliceOffset without _memOffset added.
            spiApiResponse writeResp = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.OtpPageSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
            if (writeResp.Fail)
                throw new ViperException(ErrorCodes.SPI_WRITE_ERROR, $"OTP Program - Address: {slice.SliceOffset} - {writeResp.ResponseString}");
        }
        public void EndWrite(IMultiSlice slice)
        {
            // The program batch is completed through EndVerifyData with the argument 9000, the
            // same call the verify operation's EndWrite makes. A failure reports the response
            // value as eight hex digits.
            spiApiResponse endProgramReadyResp = _api.EndVerifyData(9000);
            if (endProgramReadyResp.Fail)
                throw new ViperException(ErrorCodes.SPI_WRITE_ERROR, $"OTP Program {endProgramReadyResp.ResponseString} - Status:0x{endProgramReadyResp.ResponseValue:X8}");
        }
        public void EndRange()
        {
            // Exit command 0xC1 mirrors the 0xB1 sent in BeginRange, again with address 0 and no
            // data bytes.
            SQspiCommandParameters endCmd = new SQspiCommandParameters("Exit Secured OTP", 0xC1, 1, 1, 1, 0, 0, 0);
            spiApiResponse endResp = _api.WriteCmdFifoData(endCmd, 0, new byte[0]);
            if (endResp.Fail)
                throw new ViperException(ErrorCodes.VERIFY_ERROR, " Failed to exit secured OTP area - Status: " + endResp.ResponseString);
        }

        #region IViperDriver Interface
        /// <summary>
        /// Fixed results: Validate and Test report false, and Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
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

    } // end OtpWriteOperation

    /// <summary>
    /// Reads programmed OTP pages back with _readCommand through BeginVerifyData and EndVerifyData.
    /// Besides those reads it sends only the enter and exit commands, and it reports ModifiesDevice
    /// as false.
    /// </summary>
    [Serializable]
    public class OtpVerifyOperation : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private bool _enabled = true;

        private AlgoMx66X45GAlgorithmSettings _parms;
        private AlgoFpgaApiv04 _api;
        private SQspiCommandParameters _readCommand;

        private uint _memOffset;

        public bool Optional => true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public string Name => "Verify";
        public bool ModifiesDevice => false;
        public long SliceSize => _parms.OtpPageSize;

        public OtpVerifyOperation(AlgoFpgaApiv04 api, 
                                   AlgoMx66X45GAlgorithmSettings parameters, 
                                   SQspiCommandParameters readCommand, 
                                   uint memPageOffset)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _memOffset = memPageOffset;
            _enabled = true;
        }

        /// <summary>
        /// Enters the OTP area with the same 0xB1 command and error handling as the program
        /// operation.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            SQspiCommandParameters beginCmd = new SQspiCommandParameters("Enter Secured OTP", 0xB1, 1, 1, 1, 0, 0, 0);
            spiApiResponse writeResp = _api.WriteCmdFifoData(beginCmd, 0, new byte[0]);
            if (writeResp.Fail)
                throw new ViperException(ErrorCodes.VERIFY_ERROR, " Failed to enter secured OTP area - Status: " + writeResp.ResponseString);
        }
        /// <summary>
        /// Sends the same 0xC1 exit command as the parameterless EndRange and throws VERIFY_ERROR
        /// on failure.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            SQspiCommandParameters endCmd = new SQspiCommandParameters("Exit Secured OTP", 0xC1, 1, 1, 1, 0, 0, 0);
            spiApiResponse endResp = _api.WriteCmdFifoData(endCmd, 0, new byte[0]);
            if (endResp.Fail)
                throw new ViperException(ErrorCodes.VERIFY_ERROR, " Failed to exit secured OTP area - Status: " + endResp.ResponseString);
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // SliceSize, which equals OtpPageSize, is passed as an extra argument next to the page
            // size. The device offset is again SliceOffset plus _memOffset, while the message
            // shows SliceOffset alone.
            spiApiResponse verifyResp = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize, SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
            if (verifyResp.Fail)
                throw new ViperException(ErrorCodes.VERIFY_ERROR, $"OTP Verify - Page: {slice.SliceOffset} - {verifyResp.ResponseString}");
        }
        public void EndWrite(IMultiSlice slice)
        {
            // Completes the batch started by BeginWrite with the same 9000 argument as the program
            // step; a failure throws VERIFY_ERROR with the response text.
            spiApiResponse verifyResponse = _api.EndVerifyData(9000);
            if (verifyResponse.Fail)
                throw new ViperException(ErrorCodes.VERIFY_ERROR, "OTP Verify " + verifyResponse.ResponseString);
        }
        public void EndRange()
        {
            SQspiCommandParameters endCmd = new SQspiCommandParameters("Exit Secured OTP", 0xC1, 1, 1, 1, 0, 0, 0);
            spiApiResponse endResp = _api.WriteCmdFifoData(endCmd, 0, new byte[0]);
            if (endResp.Fail)
                throw new ViperException(ErrorCodes.VERIFY_ERROR, " Failed to exit secured OTP area - Status: " + endResp.ResponseString);
        }

        #region IViperDriver Interface
        /// <summary>
        /// Fixed results: Validate and Test report false, and Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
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
    } // end OtpVerifyOperation
}
