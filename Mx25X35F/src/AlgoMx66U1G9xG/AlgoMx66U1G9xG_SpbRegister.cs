/*
 * Manages the Solid Protection Bit (SPB) registers, one per erase block, as a job step. Validate
 * turns the user's list of indexes and ranges into Regions, one byte per register: 0xFF means
 * protect and 0x00 means leave alone. It rejects bad syntax, indexes that are out of range or out
 * of order, and a cleared WPS bit in the settings. Run enters 4-byte mode and then either sets the
 * marked bits and reads every register back to compare, or only compares. For a read job it logs
 * the protection state in ranges when the WPS bit of status register 3 is set.
 * GetAddressFromRegionIndex supplies the device address for each register.
 */
using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Viper.DriverInterface.Driver;
using System.Text.RegularExpressions;
using ViperExceptions;
using System;

namespace Mx25X35F.AlgoMx66U1G9xG
{
    /// <summary>
    /// The register count is fixed at construction from PageSize × NumUserPages. Program and Verify
    /// walk Regions, which Validate rebuilds at that count, so Regions must be filled before Run
    /// handles those jobs.
    /// </summary>
    [Serializable]
    public class AlgoMx66U1G9xG_SpbRegister : IRun
    {
        protected static readonly AlbeRo.Logger.DAIOLogger Logger = AlbeRo.Logger.DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _apiV04;
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// One command object is reused for every SPB read in this class, with only the address
        /// changing per register.
        /// </summary>
        private SQspiCommandParameters _readSPB = new SQspiCommandParameters("Read Solid Protection Bits", 0xE2, 1, 1, 1, 4);

        /// <summary>
        /// Register count from SpbRegistersCount. It sizes Regions, bounds the indexes accepted in
        /// Validate, and sets how many registers ReadSectorProtection reads.
        /// </summary>
        private long _numberOfSpbRegisters;

        public bool Optional { get { return true; } }
        public string Name { get { return "SPB Register"; } }
        public bool ModifiesDevice { get { return true; } }

        [Configurable("Set Solid Protection Bits - Enable"
        , ConfigurationAccess.DisabledInValidation
        , "Enables the Solid Protection Bits operation\n Disabling this operation can reduce overhead time if the operation is not needed.")]
        public bool Enabled { get; set; }

        [Configurable("Set Solid Protection Bit", ConfigurationAccess.ReadOnly, "Solid Protection Bit Array", ConfigurationPresentation.HexList)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Text such as "0-3, 10, 20-25". Validate removes the whitespace from this property in
        /// place and writes the parsed result into Regions.
        /// </summary>
        [Configurable("Set Solid Protection Bits (SPB)", ConfigurationAccess.ReadWrite, "Enter the indexes of the Solid Protection Bit registers to be set to 0xFF(Protected)\nSee Notes for more info..."), DependentConfigurable("Set Solid Protection Bits - Enable", Condition.Equal, true)]
        public string SolidProtectionBits { get; set; }

        public bool RunSerial { get { return false; } }


        public AlgoMx66U1G9xG_SpbRegister(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;
            _numberOfSpbRegisters = SpbRegistersCount((parms.PageSize * _parms.NumUserPages));
        }

        /// <summary>
        /// Sends Enter 4-byte Mode first and waits for the FPGA to finish; the set command below
        /// carries a 4-byte address. If this fails, nothing else runs. Job operations other than
        /// Program, Verify and Read do nothing after this step.
        /// </summary>
        public void Run()
        {
            // Activate 4-byte mode
            var enter4ByteModeCmd = new SQspiCommandParameters(
                nameString: "Enter 4-byte Mode",
                instruction: 0xB7,
                instrLength: 1,
                dataLength: 0,
                addressLength: 0,
                dummyLength: 0,
                modeLength: 0,
                modeDataRate: 5,
                addressDataRate: 6,
                dataDataRate: 0xFE,
                dummyDataRate: 0x00,
                instructionDataRate: 0xFF);

            var sr = _apiV04.WriteCmdFifoData(
                command: enter4ByteModeCmd,
                addr: 0,
                wrData: new byte[] { },
                endCommand: false,
                waitForFpgaDone: true);

            if (sr.Fail)
            {
                throw new ViperException(ErrorCodes.VendorOperationFail, "Activate 4-byte mode Error !!! - Value: " + sr.ResponseString);
            }

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // Every program is followed by a full read-back, so a register that did not
                    // take its value is reported in the same job.
                    ProgramSolidProtectionBits();
                    VerifySolidProtectionBits();
                    break;

                case JobOperation.Verify:
                    VerifySolidProtectionBits();
                    break;

                case JobOperation.Read:
                    var readCommand = new SQspiCommandParameters(
                    nameString: "Read Status Register 3",
                    instruction: 0x15,
                    instrLength: 1,
                    dataLength: 1);

                    // Reads one byte of status register 3. Bit 2 (mask 0x04) is the WPS bit: a
                    // value of 0x04 or 0x06 leads to the range listing, while 0x00 or 0x02 only
                    // logs that SPB is off.
                    sr = _apiV04.ReadDataFifo(readCommand, 0, 1, 1, out byte[] data);
                    if (sr.Fail)
                    {
                        throw new ViperException(ErrorCodes.READ_FAIL, "Fail to Read Status Register 3 - " + sr.ResponseString);
                    }

                    // Check WPS Bit
                    if ((data[0] & 0x04) == 0x04) // Bit 2 set for WPS
                    {
                        ReadSectorProtection();
                    }
                    else
                    {
                        Logger.Info("Read - SPB Register is not enabled (WPS bit is 0)");
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads every register listed in Regions, not only the protected ones, and throws on the
        /// first byte that differs. A register expected at 0x00 must therefore read 0x00; one that
        /// reads 0xFF fails, and the message gives the index, the address and both values.
        /// </summary>
        private void VerifySolidProtectionBits()
        {
            for (int i = 0; i < Regions.Length; i++)
            {
                var addr = GetAddressFromRegionIndex(i);
                var sr = _apiV04.ReadDataFifo(
                    command: _readSPB,
                    addr: (uint)addr,
                    numOfPages: 1,
                    sliceSize: 1,
                    readData: out byte[] buf);
                if (sr.Fail)
                {
                    throw new ViperException(ErrorCodes.READ_FAIL, "Fail to Read Solid Protection Bits - " + sr.ResponseString);
                }
                if (buf[0] != Regions[i])
                {
                    throw new ViperException(ErrorCodes.VerifyOperationFail,
                        string.Format("Verify Solid Protection Bits Error: SPB Region Index {0} - Address 0x{1:X4} - Expected:0x{2:X2} - Actual:0x{3:X2} ",
                            i, addr, Regions[i], buf[0]));
                }
            }
        }

        /// <summary>
        /// Maps a register index to its device address. Example with 286 registers: index 5 → 5 ×
        /// 4096 = 0x5000; index 16 → 1 × 65536 = 0x10000; index 270 (count − 16) still takes the
        /// middle branch because of &lt;=, giving 255 × 65536 = 0xFF0000; index 271 → 1 × 4096 +
        /// 255 × 65536 = 0xFF1000; index 285 → 15 × 4096 + 0xFF0000 = 0xFFF000.
        /// </summary>
        private long GetAddressFromRegionIndex(int regionIndex)
        {
            if (regionIndex <= 15)
            {
                // First sixteen SPB registers allow for protecting bottom 64K
                return regionIndex * 4096;
            }
            else if (regionIndex <= (_numberOfSpbRegisters - 16))
            {
                // Next n - 32 SPB registers allow for protecting the middle of the memory
                return (regionIndex - 15) * 65536;
            }
            else
            {
                // Last 16 SPB registers allow for protecting the top 64K
                return ((regionIndex - (_numberOfSpbRegisters - 16)) * 4096) + ((_numberOfSpbRegisters - 31) * 65536);
            }
        }

        /// <summary>
        /// Reads each register once in index order and logs runs of equal values instead of one
        /// line per register. lastValue and startIndex track the open run, and a change of value
        /// logs the finished run. Example with 286 registers, where 0–9 read 0xFF and the rest
        /// 0x00: index 10 logs 0 - 9 == 0xFF - Protected, and the last index logs 10 - 285 == 00.
        /// </summary>
        private void ReadSectorProtection()
        {
            // There is a Solid Protection Bit for each erase block (4KB, 64KB) and an additional security area (2KB) at the end
            // Each of these blocks will read as one of three values
            //      - Value 00h - this sector is not protected
            //      - Value FFh - this sector is protected
            //      - Value 55h - temporarily protected - this sector is in transition between protected and unprotected states
            // Since sectors may be protected in ranges we only need to display the ranges of sectors, not individual sectors
            var sr = _apiV04.ReadDataFifo(
                command: _readSPB,
                addr: (uint)GetAddressFromRegionIndex(0),
                numOfPages: 1,
                sliceSize: 1,
                readData: out byte[] data);
            if (sr.Fail)
            {
                throw new ViperException(ErrorCodes.READ_FAIL, "Fail to Read Solid Protection Bits - " + sr.ResponseString);
            }

            byte lastValue = data[0];
            int startIndex = 0;

            for (int i = 1; i < _numberOfSpbRegisters; i++)
            {
                sr = _apiV04.ReadDataFifo(
                    command: _readSPB,
                    addr: (uint)GetAddressFromRegionIndex(i),
                    numOfPages: 1,
                    sliceSize: 1,
                    readData: out data);
                if (sr.Fail)
                {
                    throw new ViperException(ErrorCodes.READ_FAIL, "Fail to Read Solid Protection Bits - " + sr.ResponseString);
                }

                // Just read the last one and fall out of loop
                if (i == _numberOfSpbRegisters - 1)
                {
                    // Just show one line covering the whole array
                    if (data[0] == lastValue)
                    {
                        // The last register matches the open run, so that run closes at i.
                        Logger.Info("Solid Protection Bits {0} - {1} == {2}", startIndex, i, FormatSpbValue(lastValue));
                    }
                    else // we have multiple lines to show
                    {
                        // The last register differs, so the open run ends at i − 1 and the last
                        // register gets a line of its own.
                        Logger.Info("Solid Protection Bits {0} - {1} == {2}", startIndex, i - 1, FormatSpbValue(lastValue));
                        Logger.Info("Solid Protection Bits {0} - {1} == {2}", i, i, FormatSpbValue(data[0]));
                    }
                    continue; // not necessary but to make code a little more readable
                }

                // Ranges no longer match
                if (data[0] != lastValue)
                {
                    // Closes the run that ended at the previous index and starts a new run at i
                    // with the new value.
                    Logger.Info("Solid Protection Bits {0} - {1} == {2}", startIndex, i - 1, FormatSpbValue(lastValue));
                    lastValue = data[0];
                    startIndex = i;
                }
            }
        }

        /// <summary>
        /// Only 0xFF gets a text label. Any other value, including the 0x55 transition state,
        /// prints as two hex digits, e.g. "55".
        /// </summary>
        private string FormatSpbValue(byte spbValue)
        {
            string msg;
            if (spbValue == 0xff)
            {
                msg = "0xFF - Protected";
            }
            else
            {
                msg = string.Format("{0:X2}", spbValue);
            }
            return msg;
        }

        /// <summary>
        /// Sends the set command only for registers marked 0xFF. Registers marked 0x00 get no
        /// command and keep whatever state the device has, yet the verify that follows expects 0x00
        /// for them.
        /// </summary>
        private void ProgramSolidProtectionBits()
        {
            // Set specified SPB registers to 0xFF - Protected and leave the others unprotected
            for (int i = 0; i < Regions.Length; i++)
            {
                if (Regions[i] == 0xff)
                {
                    uint spbRegionAddr = (uint)GetAddressFromRegionIndex(i);

                    // Set Solid Protection Bits
                    var setSPBCommand = new SQspiCommandParameters(
                     nameString: "Set Solid Protection Bit",
                     instruction: 0xE3,
                     instrLength: 1,
                     1,
                     dataLength: 0,
                     addressLength: 4,
                     dummyLength: 0,
                     modeLength: 0,
                     modeDataRate: 5,
                     addressDataRate: 6,
                     dataDataRate: 0xFC,
                     dummyDataRate: 0x00,
                     instructionDataRate: 0xFF);

                    // endCommand and waitForFpgaDone are both true, so each register's command is
                    // ended and waited on before the next index is handled.
                    var sr = _apiV04.WriteCmdFifoData(
                        command: setSPBCommand,
                        addr: spbRegionAddr,
                        wrData: new byte[] { },
                        endCommand: true,
                        waitForFpgaDone: true);

                    if (sr.Fail)
                    {
                        throw new ViperException(ErrorCodes.VendorOperationFail,
                            $" Failed to write SPB Register At Address {spbRegionAddr:X2}- Status:0x{sr.ResponseValue:X8} - {sr.ResponseString}  ");
                    }
                }
            }
        }

        /// <summary>
        /// One register per 64 KiB plus 30. For example, 16777216 bytes gives 256 + 30 = 286.
        /// Integer division drops any partial 64 KiB.
        /// </summary>
        public static long SpbRegistersCount(long sizeInBytes)
        {
            return sizeInBytes / 65536 + 30;
        }

        /// <summary>
        /// Returns true after adding an error and false when the settings can be used, stopping at
        /// the first error found. Regions is rebuilt at full size on every call, so it reflects
        /// only the text last validated.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            try // Validate input - ignore whitespace characters
            {
                // Regex.Replace throws ArgumentNullException for null input; that case is treated
                // as an empty list.
                SolidProtectionBits = Regex.Replace(SolidProtectionBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                // SolidProtectionBits was empty string or whitespace - can be safely ignored as no Spb regions are to be set to protected
                SolidProtectionBits = "";
            }

            // Initializiation of byte array at all 0s ensures that all output algorithms SPB Regions are unprotected by default
            Regions = new byte[_numberOfSpbRegisters];

            // Empty text leaves every entry at 0x00 and skips parsing, but the WPS check at the
            // end still applies.
            if (!SolidProtectionBits.Equals(string.Empty))
            {
                // Regular expression patterns
                Regex firstLoopValidation = new Regex(@"[^0-9,-]");
                // An entry is either two digit runs joined by one hyphen or a single digit run.
                // Anything else, including the empty entry produced by ",," or a trailing comma,
                // ends in the invalid-definition error.
                Regex rangeIndexToRangeIndex = new Regex(@"^[0-9]+-[0-9]+$");
                Regex singleIndex = new Regex(@"^[0-9]+$");

                // Any character other than a digit, comma or hyphen is rejected before splitting,
                // and the message quotes the first one found.
                if (firstLoopValidation.IsMatch(SolidProtectionBits))
                {
                    errors.Add(new DriverValidationError(200, String.Format("Invalid Character \"{0}\" in SPB enabled Regions Definition: {1} ",
                    firstLoopValidation.Match(SolidProtectionBits).Value, SolidProtectionBits)));
                    return true;
                }
                // For example, "0-3,10,20-25" splits into three entries and sets Regions[0..3],
                // Regions[10] and Regions[20..25] to 0xFF.
                string[] ranges = SolidProtectionBits.Split(',');

                // Tracks position relevant for a valid sequential region definition
                int prev = 0;

                // Process and validate all specified SPB regions/indexes into output Regions byte array
                for (int i = 0; i < ranges.Length; i++)
                {
                    string currentRegion = ranges[i];

                    // Matches d-d pattern e.g. 0-9 and ensures current specified region is valid, in terms of ascending order and has no overlapping/duplicate entries
                    if (rangeIndexToRangeIndex.IsMatch(currentRegion))
                    {
                        string[] c = currentRegion.Split('-');
                        int lowerRange;
                        // TryParse fails on digit runs too large for int, such as "99999999999",
                        // which the pattern alone would accept.
                        if (!int.TryParse(c[0], out lowerRange))
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Error parsing lower SPB region range index. SPB range: {0}", currentRegion)));
                            return true;
                        }
                        int higherRange;
                        if (!int.TryParse(c[1], out higherRange))
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Error parsing upper SPB region range index. SPB range: {0}", currentRegion)));
                            return true;
                        }
                        // Only the upper bound is compared with the count; the lower ≤ upper check
                        // that follows keeps the lower bound in range too.
                        if (higherRange >= _numberOfSpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("SPB region index cannot be higher than highest SPB region index. SPB range: {0} highest SPB region index {1}", currentRegion, _numberOfSpbRegisters - 1)));
                            return true;
                        }
                        if (lowerRange > higherRange)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Lower SPB region index cannot be higher than upper SPB region index when defining a SPB region range. SPB region range: {0}", currentRegion)));
                            return true;
                        }
                        // prev holds the highest index of the previous entry, so each later entry
                        // must start above it. "0-3,4" passes, while "0-3,3" and "5,2" fail. The
                        // first entry is exempt because prev starts at 0.
                        if ((lowerRange <= prev) && i != 0) // Have to start the loop at 0, hence i != 0
                        {
                            errors.Add(new DriverValidationError(200, String.Format("SPB region ranges must be defined in ascending order and contain no duplicate or overlapping SPB region ranges. SPB range: {0}", currentRegion)));
                            return true;
                        }
                        prev = higherRange;

                        // Both bounds have been checked, so every index written lies between 0 and
                        // count − 1.
                        for (int ind = lowerRange; ind <= higherRange; ind++)
                        {
                            Regions[ind] = 0xFF; // Define the the specified region/range as such
                        }
                    }
                    else if (singleIndex.IsMatch(currentRegion)) // Matches single SPB region index e.g. 17
                    {
                        int index;
                        if (!int.TryParse(currentRegion, out index))
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Error parsing SPB region index. SPB region index: {0}", currentRegion)));
                            return true;
                        }
                        if (index >= _numberOfSpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("SPB region index cannot be higher than highest SPB region index. SPB region index: {0} highest SPB region index {1}", currentRegion, _numberOfSpbRegisters - 1)));
                            return true;
                        }
                        // The same ordering rule as for ranges applies: a single index must be
                        // above the end of the previous entry.
                        if (index <= prev && i != 0) // Have to start the loop at 0, hence i != 0
                        {
                            errors.Add(new DriverValidationError(200, String.Format("SPB region indexes must be defined in ascending order and contain no duplicate or overlapping SPB region ranges. SPB range: {0}", currentRegion)));
                            return true;
                        }
                        prev = index;
                        Regions[index] = 0xFF; // Define the the specified region/range as such
                    }
                    else // Invalid characters and/or range/index Syntax exception - cannot pass validation
                    {
                        errors.Add(new DriverValidationError(200,
                        String.Format("Invalid SPB region range definition \"{0}\" in SPB region range Definition: {1} ", currentRegion, SolidProtectionBits)));
                        return true;
                    }
                }
            }

            // This check runs after parsing, even for an empty list. When the step is enabled, bit
            // 2 of the configured StatusReg3 must be set; Run checks the same bit on the device
            // for read jobs.
            if (Enabled && ((_parms.Ref.StatusReg3 & 0x04) != 0x04))
            {
                errors.Add(new DriverValidationError(200, "Unable to set Solid Protection Bits when WPS Bit in Status Register 3 is Disabled"));
                return true;
            }
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and message hooks are not used by this step and return null.
        /// </summary>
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
}
