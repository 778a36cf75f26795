/*
 * The region and its four operations give access to the secured OTP area through the FPGA. Program
 * and verify enter the area in BeginRange, stream multi-slices with BeginWrite and EndWrite, and
 * leave it in EndRange. Read enters and leaves around each Read call instead. All of them address
 * pages as the slice offset plus a base page that the shared base class derives from otpBase. A
 * failed FPGA response becomes a ViperException whose error code depends on the operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoCaltatraMx25
{
    /// <summary>
    /// Secured OTP region of otpPages pages of OtpPageSize bytes, with program, verify and read
    /// operations and a blank check. Each enters the secured OTP area (0xB1) before its access and
    /// exits it (0xC1) after. otpBase is where the region starts, in 256-byte units.
    /// </summary>
    public class AlgoMx25Otp : MemoryRegionV4
    {
        /// <summary>
        /// otpBase is passed unchanged to every operation; each one converts it to pages in the
        /// shared base constructor.
        /// </summary>
        public AlgoMx25Otp(string name, long otpPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters,
                           SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint otpBase = 0)
            : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, parameters.OtpPageSize, false, 0, regionFeature)
        {
            // The order matters to callers that search the list: the host's region step takes the
            // first IConsumeData whose ModifiesDevice matches, and its dump takes the first
            // IProduceData. So they find this write operation, this verify operation and this read
            // operation.
            Operations.Add(new AlgoMx25OtpWriteOperation(api, parameters, writeCommand, otpBase));
            Operations.Add(new AlgoMx25OtpVerifyOperation(api, parameters, readCommand, otpBase));
            Operations.Add(new AlgoMx25OtpReadOperation(api, parameters, readCommand, otpBase));
            // The blank check is kept apart from Operations; the host takes the first entry here
            // and builds its expected data from RepeatData.
            BlankCheckOperation.Add(new AlgoMx25OtpBlankCheckOperation(api, parameters, readCommand, otpBase));
        }
    }

    /// <summary>
    /// What the OTP region's operations share: the command, the base page and the secured OTP
    /// enter and exit.
    /// </summary>
    [Serializable]
    public abstract class AlgoMx25OtpOperation : IOperation
    {
        protected IAlgoFpgaV04 _api;
        protected AlgoMx25AlgorithmSettings _parms;
        protected SQspiCommandParameters _command;
        /// <summary>
        /// Holds the start of the region in pages, not in 256-byte units.
        /// </summary>
        protected uint _otpBase;

        protected AlgoMx25OtpOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters command, uint otpBase)
        {
            _api = api;
            _parms = parameters;
            _command = command;
            // Converts 256-byte units to pages, with integer division. For example, with a 64-byte
            // page, FactoryOtp (2) gives 2 * 256 / 64 = 8, so slice offset 3 addresses page 11.
            _otpBase = (uint)(otpBase * 0x100 / parameters.OtpPageSize);
            // One slice is one OTP page; verify passes this value on to BeginVerifyData.
            SliceSize = parameters.OtpPageSize;
            Enabled = true;
        }

        public abstract string Name { get; }

        public abstract bool ModifiesDevice { get; }

        public bool Optional => true;

        public bool Enabled { get; set; }

        public long SliceSize { get; set; }

        /// <summary>
        /// Nothing is checked here; the method adds no error and returns false.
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

        protected void EnterSecuredOtp()
        {
            SendOtpCommand("Enter Secured OTP", 0xB1);
        }

        protected void ExitSecuredOtp()
        {
            SendOtpCommand("Exit Secured OTP", 0xC1);
        }

        /// <summary>
        /// Sends only the opcode, with an empty data buffer. A failure throws DeviceWriteError, so
        /// a failed enter stops the operation before any access to the area.
        /// </summary>
        private void SendOtpCommand(string name, byte opcode)
        {
            spiApiResponse response = _api.WriteCmdFifoData(new SQspiCommandParameters(name, opcode, 1, 0, 0, 0, 0, 0), 0, new byte[0], false, false);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceWriteError, $" Failed to {name} - Status: {response.ResponseString}");
            }
        }

        /// <summary>
        /// Waits for the FPGA to finish the slice and throws code when it failed.
        /// </summary>
        protected void EndSlice(IMultiSlice slice, ErrorCodes code)
        {
            // Write, verify and blank check all wait here, up to BusyTimeoutMs. The message gives
            // the slice offset within the region, without the base page.
            spiApiResponse response = _api.EndVerifyData(_parms.BusyTimeoutMs);
            if (response.Fail)
            {
                throw new ViperException(code, $"OTP {Name} - Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }
    }

    [Serializable]
    public class AlgoMx25OtpWriteOperation : AlgoMx25OtpOperation, IConsumeData
    {
        public AlgoMx25OtpWriteOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters writeCommand, uint otpBase)
            : base(api, parameters, writeCommand, otpBase)
        {
        }

        public override string Name => "Program";

        public override bool ModifiesDevice => true;

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // The area is entered once for the whole range, so every BeginWrite up to EndRange
            // runs inside it.
            EnterSecuredOtp();
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Sends the whole multi-slice in one call, starting at page SliceOffset + _otpBase.
            _api.BeginWriteData(_command, slice.NumberOfSlices, _parms.OtpPageSize, slice.SliceOffset + _otpBase, _parms.OtpPageSize);
        }

        public void EndWrite(IMultiSlice slice)
        {
            // A failed write reports SPI_WRITE_ERROR.
            EndSlice(slice, ErrorCodes.SPI_WRITE_ERROR);
        }

        public void EndRange()
        {
            ExitSecuredOtp();
        }
    }

    /// <summary>
    /// Compares the area with the slices streamed to the FPGA.
    /// </summary>
    [Serializable]
    public class AlgoMx25OtpVerifyOperation : AlgoMx25OtpOperation, IConsumeDataV3
    {
        public AlgoMx25OtpVerifyOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters readCommand, uint otpBase)
            : base(api, parameters, readCommand, otpBase)
        {
        }

        public override string Name => "Verify";

        public override bool ModifiesDevice => false;

        /// <summary>
        /// This is virtual so the blank check can reuse the whole verify flow and report
        /// BlankCheckFailed instead.
        /// </summary>
        protected virtual ErrorCodes MismatchCode => ErrorCodes.VERIFY_ERROR;

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            EnterSecuredOtp();
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Compares against the slice data already loaded into the FPGA; the host calls
            // LoadSliceData before this.
            _api.BeginVerifyData(_command, slice.NumberOfSlices, _parms.OtpPageSize, SliceSize, slice.SliceOffset + _otpBase, _parms.OtpPageSize);
        }

        public void EndWrite(IMultiSlice slice)
        {
            EndSlice(slice, MismatchCode);
        }

        public void EndRange()
        {
            ExitSecuredOtp();
        }

        /// <summary>
        /// The range CRCs are not used; this overload only leaves the secured OTP area.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            ExitSecuredOtp();
        }
    }

    /// <summary>
    /// Verifies the area against its blank value.
    /// </summary>
    [Serializable]
    public class AlgoMx25OtpBlankCheckOperation : AlgoMx25OtpVerifyOperation, IRepeatDataV3
    {
        public AlgoMx25OtpBlankCheckOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters readCommand, uint otpBase)
            : base(api, parameters, readCommand, otpBase)
        {
        }

        /// <summary>
        /// ModifiesDevice stays false from the verify operation, so the blank check never counts as
        /// a writer.
        /// </summary>
        public override string Name => "Blank Check";

        protected override ErrorCodes MismatchCode => ErrorCodes.BlankCheckFailed;

        /// <summary>
        /// The pattern is fixed: the setters keep the area's blank value.
        /// </summary>
        public long RepeatLength { get { return _blankPattern.Length; } set { } }

        public byte[] RepeatData { get { return _blankPattern; } set { } }

        private readonly byte[] _blankPattern = { 0xFF };
    }

    [Serializable]
    public class AlgoMx25OtpReadOperation : AlgoMx25OtpOperation, IProduceData
    {
        /// <summary>
        /// Set in BeginRange and read by Read for the slice size, so BeginRange has to come before
        /// Read.
        /// </summary>
        private IMemoryRegion _currentRegion;

        public AlgoMx25OtpReadOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters readCommand, uint otpBase)
            : base(api, parameters, readCommand, otpBase)
        {
        }

        public override string Name => "Read";

        public override bool ModifiesDevice => false;

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
        }

        public void Read(IMultiSlice dataSlice)
        {
            // Entering and leaving per call keeps each read self-contained, which is why EndRange
            // has nothing to do.
            EnterSecuredOtp();
            // The arguments are: start page, slice count, slice size of the region in bytes, OTP
            // page size, the target buffer and the busy timeout.
            spiApiResponse response = _api.ReadData(_command, (uint)(dataSlice.SliceOffset + _otpBase), (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes,
                                                    (uint)_parms.OtpPageSize, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceReadError, " Failed to read secured OTP area - Status: " + response.ResponseString);
            }
            ExitSecuredOtp();
        }

        public void EndRange()
        {
        }
    }
}
