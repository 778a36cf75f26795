/*
 * Adds a device security area as an extra memory region and supplies its program, read, verify and
 * blank-check operations. Each operation sends the Exit 4-Byte Mode instruction (0xE9) in
 * BeginRange and the Enter 4-Byte Mode instruction (0xB7) in EndRange, so a range is handled with
 * 3-byte addressing and 4-byte mode is set again afterwards. Device addresses are the slice offset
 * plus the memPageOffset given to the region constructor. Program, verify and blank check start a
 * transfer in BeginWrite and wait for it in EndWrite, and each throws ViperException with its own
 * error code on failure. Read keeps the region from BeginRange and fills each slice's buffer
 * directly.
 */
using System.Collections.Generic;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66U1G9xG
{
    /// <summary>
    /// Builds the region from numUserPages and the page size in the settings, then attaches the
    /// device-specific operations. The read, verify and blank-check operations share one
    /// readCommand instance, and all four operations get the same memPageOffset, so they address
    /// the same device area.
    /// </summary>
    public class AlgoMx66U1G9xG_SecurityArea : MemoryRegionV4
    {
        public AlgoMx66U1G9xG_SecurityArea(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api,
        StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand,
        uint memPageOffset)
            : base(name, numUserPages, parameters.PageSize, 0, 0xff, parameters.PageSize, false, 0, regionFeature)
        {
            // Program, read and verify go into Operations in that order; blank check is kept in
            // the separate BlankCheckOperation collection.
            Operations.Add(new SecurityFlashWriteOperation(api, parameters, writeCommand, memPageOffset));
            Operations.Add(new SecurityReadOperation(api, parameters, readCommand, memPageOffset));
            Operations.Add(new SecurityVerifyOperation(api, parameters, readCommand, memPageOffset));
            BlankCheckOperation.Add(new SecurityBlankCheckOperation(api, parameters, readCommand, memPageOffset));
        }

        /// <summary>
        /// Device Specific FlashWrite operation.
        /// </summary>
        [System.Serializable]
        public class SecurityFlashWriteOperation : IConsumeData
        {
            /// <summary>
            /// Unused by the methods below, but kept so every operation class logs through the same
            /// named logger.
            /// </summary>
            protected static readonly AlbeRo.Logger.DAIOLogger Logger = AlbeRo.Logger.DAIOLogManager.GetCurrentClassLogger();
            /// <summary>
            /// These fields are set once in the constructor and are not reassigned, so one instance
            /// serves every range it is given.
            /// </summary>
            private StdSpiAlgorithmSettings _parms;
            private IAlgoFpgaV04 _api;
            private SQspiCommandParameters _writeCommand;
            private uint _memOffset;

            public string Name { get { return "Program"; } }
            public bool Optional { get { return true; } }
            public bool Enabled { get; set; }
            public bool ModifiesDevice { get { return true; } }
            /// <summary>
            /// A slice is one PageSize, while BeginWrite describes the device transfer in
            /// OtpPageSize units; both values come from the same settings object.
            /// </summary>
            public long SliceSize { get { return _parms.PageSize; } }

            public SecurityFlashWriteOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters writeCommand, uint memOffset)
            {
                _parms = parameters;
                _api = api;
                _writeCommand = writeCommand;
                _memOffset = memOffset;
                // The operation starts enabled; the setter lets callers switch it off.
                Enabled = true;
            }

            /// <summary>
            /// Runs before the slices of a range and sends the Exit 4-Byte Mode instruction with
            /// address 0 and no data. The region and start index are not used here. EndRange sends
            /// the matching Enter 4-Byte Mode instruction, so the two calls must stay paired.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Exit 4-Byte Address Mode
                var exit4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Exit 4-Byte Mode",
                     instruction: 0xE9,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: exit4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }

            /// <summary>
            /// Starts programming a group of slices at SliceOffset + memOffset; for example, slice
            /// offset 0x100 with offset 0x1000 gives device address 0x1100. A failed start throws
            /// VendorOperationFail, and the message shows only the slice offset, not the summed
            /// address.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                var result = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                    slice.SliceOffset + _memOffset, _parms.OtpPageSize);

                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.VendorOperationFail,
                        string.Format("Address: {0} - {1}", slice.SliceOffset,
                        result.ResponseString));
                }
            }

            public void EndWrite(IMultiSlice slice)
            {
                // Waits for the transfer started in BeginWrite by passing 9000 to EndVerifyData. A
                // failed result becomes VendorOperationFail carrying the response text and the
                // status value as eight hex digits.
                var result = _api.EndVerifyData(9000);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.VendorOperationFail,
                        string.Format("Program {0} - Status:0x{1:X8}", result.ResponseString, result.ResponseValue));
                }
            }

            /// <summary>
            /// Runs after the last slice and sends Enter 4-Byte Mode, undoing what BeginRange did
            /// before the next region or operation runs.
            /// </summary>
            public void EndRange()
            {
                // Enter 4-Byte Address Mode
                var enter4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Enter 4-Byte Mode",
                     instruction: 0xB7,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: enter4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }

            /// <summary>
            /// Adds no validation errors and returns false.
            /// </summary>
            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }
            /// <summary>
            /// Get and Put have no messages to handle and return null.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }
            public string Put(string cmd)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks device contents through BeginVerifyData and EndVerifyData, using the read command
        /// and the same offset as the program operation. It does not change the device
        /// (ModifiesDevice is false).
        /// </summary>
        [System.Serializable]
        public class SecurityVerifyOperation : IConsumeData
        {
            private StdSpiAlgorithmSettings _parms;
            private IAlgoFpgaV04 _api;
            private SQspiCommandParameters _readCommand;
            private uint _memOffset;

            public bool Optional { get { return true; } }
            public bool Enabled { get; set; }
            public string Name { get { return "Verify"; } }
            public bool ModifiesDevice { get { return false; } }
            public long SliceSize { get { return _parms.PageSize; } }

            public SecurityVerifyOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                _parms = parameters;
                _api = api;
                _readCommand = readCommand;
                _memOffset = memOffset;
                Enabled = true;
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Exit 4-Byte Address Mode
                var exit4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Exit 4-Byte Mode",
                     instruction: 0xE9,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: exit4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }

            /// <summary>
            /// Unlike the program start, this call also passes SliceSize (one PageSize) together
            /// with the slice count and OTP page size. A failed start throws VerifyOperationFail
            /// and labels the slice offset as the page.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                var result = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                    SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyOperationFail,
                        string.Format("Page: {0} - {1}", slice.SliceOffset, result.ResponseString));
                }
            }

            public void EndWrite(IMultiSlice slice)
            {
                // Uses the same completion wait as programming. Any failed result is reported as
                // VerifyOperationFail with the response text.
                var result = _api.EndVerifyData(9000);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyOperationFail,
                        string.Format("Verify {0}", result.ResponseString));
                }
            }


            /// <summary>
            /// Sends Enter 4-Byte Mode, mirroring BeginRange.
            /// </summary>
            public void EndRange()
            {
                // Enter 4-Byte Address Mode
                var enter4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Enter 4-Byte Mode",
                     instruction: 0xB7,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: enter4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
        }

        /// <summary>
        /// Device Specific Blank Check operation.
        /// Since the Block Erase sets all the bits to 1, we can perform aBlank Check as same as Verify operation, comparing the secotr data with 0xFFs(erased value).
        /// </summary>
        [System.Serializable]
        public class SecurityBlankCheckOperation : IRepeatDataV3
        {
            private StdSpiAlgorithmSettings _parms;
            private IAlgoFpgaV04 _api;
            /// <summary>
            /// One page of 0xFF bytes, filled in the constructor and exposed as RepeatData. Its
            /// length equals PageSize, e.g. 256 bytes for a 256-byte page.
            /// </summary>
            private byte[] buffer;
            private SQspiCommandParameters _readCommand;
            private uint _memOffset;
            public bool Optional { get { return true; } }
            public bool Enabled { get; set; }
            public string Name { get { return "Verify"; } }
            public bool ModifiesDevice { get { return false; } }
            public long SliceSize { get { return _parms.PageSize; } }
            /// <summary>
            /// The RepeatLength and RepeatData setters discard what they are given, so the repeat
            /// pattern stays the page-sized 0xFF buffer built at construction.
            /// </summary>
            public long RepeatLength { get { return _parms.PageSize; } set { } }
            public byte[] RepeatData { get { return buffer; } set { } }

            public SecurityBlankCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                _parms = parameters;
                _api = api;
                _readCommand = readCommand;
                _memOffset = memOffset;
                Enabled = true;
                // The buffer is sized from PageSize as read at construction, while SliceSize reads
                // the settings each time it is called.
                buffer = new byte[_parms.PageSize];
                for (int i = 0; i < _parms.PageSize; i++)
                {
                    buffer[i] = 0xff;
                }
            }
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Exit 4-Byte Address Mode
                var exit4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Exit 4-Byte Mode",
                     instruction: 0xE9,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: exit4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }
            public void BeginWrite(IMultiSlice slice)
            {
                // Uses the same BeginVerifyData call and arguments as the verify operation; only
                // the error code (BlankOperationFail) and the message differ.
                var result = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                    SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.BlankOperationFail,
                        string.Format("Page: {0} - {1}", slice.SliceOffset, result.ResponseString));
                }
            }

            public void EndWrite(IMultiSlice slice)
            {
                // Uses the same completion wait as verify, reported as a blank-check failure.
                var result = _api.EndVerifyData(9000);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.BlankOperationFail,
                        string.Format("Blank Check {0}", result.ResponseString));
                }
            }
            public void EndRange()
            {
                // Enter 4-Byte Address Mode
                var enter4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Enter 4-Byte Mode",
                     instruction: 0xB7,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: enter4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }

            /// <summary>
            /// This overload, which takes range CRCs, does nothing. The 4-byte mode is restored
            /// only in the parameterless EndRange.
            /// </summary>
            public void EndRange(int[] rangeCrcs)
            {

            }

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
        }

        /// <summary>
        /// Device Specific Read operation.
        /// </summary>
        [System.Serializable]
        private class SecurityReadOperation : IProduceData
        {
            protected static readonly AlbeRo.Logger.DAIOLogger Logger = AlbeRo.Logger.DAIOLogManager.GetCurrentClassLogger();
            private IAlgoFpgaV04 _api;
            private StdSpiAlgorithmSettings _parms;
            /// <summary>
            /// BeginRange sets this and Read uses it for the per-slice size, so BeginRange has to
            /// run before the first Read.
            /// </summary>
            private IMemoryRegion _currentRegion;
            /// <summary>
            /// Byte offset of the range start, used only in log lines.
            /// </summary>
            private uint _startOffset;
            private long _pageSize;
            private SQspiCommandParameters _readCommand;
            private uint _memOffset;

            public SecurityReadOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                _api = api;
                _parms = parameters;
                _readCommand = readCommand;
                _pageSize = parameters.PageSize;
                _memOffset = memOffset;

                Enabled = true;
            }

            /// <summary>
            /// Fills dataSlice.Data from the device at SliceOffset + memOffset. The per-slice size
            /// comes from the current region's SliceSizeBytes rather than from this operation's
            /// SliceSize, and OtpPageSize and BusyTimeoutMs are passed along. All values are
            /// narrowed to uint for the call.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                // The logged address is the range start from BeginRange, so every Read in one
                // range logs the same address; the second line shows the per-slice values.
                Logger.Info("   DUT{0}  ****   SecurityReadOperation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _pageSize);
                Logger.Info("   DUT{0}  ****   SecurityReadOperation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ",
                    _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
                _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset + _memOffset, (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes,
                    (uint)_parms.OtpPageSize, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // startSliceIndex counts pages, so index 3 with a 256-byte page gives 0x300. The
                // product is computed as long and then narrowed to uint.
                _startOffset = (uint)(startSliceIndex * _pageSize);
                Logger.Info("  ****   SecurityReadOperation - BeginRange**** : DUT{0} Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _pageSize);

                // Exit 4-Byte Address Mode
                var exit4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Exit 4-Byte Mode",
                     instruction: 0xE9,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: exit4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }

            /// <summary>
            /// Sends Enter 4-Byte Mode after the range, matching the Exit sent in BeginRange. Read
            /// has no step of its own at the end of each slice.
            /// </summary>
            public void EndRange()
            {
                // Enter 4-Byte Address Mode
                var enter4ByteModeCommand = new SQspiCommandParameters(
                     nameString: "Enter 4-Byte Mode",
                     instruction: 0xB7,
                     instrLength: 1,
                     dataLength: 0);

                _api.WriteCmdFifoData(
                    command: enter4ByteModeCommand,
                    addr: 0x00,
                    wrData: new byte[] { });
            }

            /// <summary>
            /// Setting SliceSize changes _pageSize, which affects only the logged start offset of
            /// later ranges. The transfer size in Read comes from the region.
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
                set { _pageSize = value; }
            }

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional { get { return true; } }
            public bool Enabled { get; set; }
            public string Name { get { return "Read"; } }
            public bool ModifiesDevice { get { return false; } }
            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
        }
    }
}
