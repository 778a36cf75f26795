/*
 * Clears the DPBs with a gang block unlock and then, when Flash sub-ranges are selected, reads
 * every SPB register to refuse programming into a block whose SPB reads 0xFF. The SPB layout is
 * computed from the device size: sixteen 4 KB blocks at the bottom, sixteen at the top and 64 KB
 * blocks in between. SpbBlockAddress and SpbBlockLength map a register index to its byte span.
 * GetProtectedBlocks fills a per-register lock table that CheckForLockConflicts compares against
 * the start offset of each selected range.
 */
using System;
using System.Collections.ObjectModel;
using AlgoDioBase;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;
using AlgoApi;

namespace Mx25X35F.AlgoMx66Xxx59G
{
    /// <summary>
    /// Added to the driver as pre-region step 4, which the queue includes only for Program jobs in
    /// the unit flow.
    /// </summary>
    [Serializable]
    public class AlgoMx66Xxx59GClearDpb : IRun, IOperation
    {
        #region Member Variables. . . 

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoFpgaApiv04 _api;
        private AlgoMx66X45G.AlgoMx66Xxx59GAlgorithmSettings _parms;
        /// <summary>
        /// For this device's 0x80000 pages of 256 bytes the count is 2078; it also fixes where the
        /// top 4 KB blocks begin.
        /// </summary>
        private long _numberOfSpbRegisters;
        /// <summary>
        /// Holds one entry per SPB register: 0xFF when that block reads as locked and 0x00
        /// otherwise.
        /// </summary>
        private byte[] _deviceRegions;

        #endregion

        #region ICodeSequence Members. . . 

        public bool Optional => true;

        public string Name => "Clear DPBs and check for Conflict in Flash";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        #endregion

        #region Constructors. . . 

        public AlgoMx66Xxx59GClearDpb(AlgoFpgaApiv04 api, AlgoMx66X45G.AlgoMx66Xxx59GAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;

            // The count and the table size are fixed at construction, so the settings' page values
            // must be final before this step is built.
            _numberOfSpbRegisters = SpbRegistersCount(_parms.NumUserPages * parms.PageSize);
            _deviceRegions = new byte[_numberOfSpbRegisters];
        }

        #endregion

        #region IRunCodeSequence Methods. . . 

        public void Run()
        {
            // Clear the DPBs
            SQspiCommandParameters cmdParams = new SQspiCommandParameters("Gang Block Unlock", 0x98, 1, 1, 1,
            0, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
            // A failed unlock throws at once, before any lock check is made.
            spiApiResponse response = _api.WriteCmdFifoData(cmdParams, 0, new byte[0], true, true);
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.SEND_DATA_COMMAND_ERROR,
                                                  $"Gang Block Unlock Error - !!! - Value: {response.ResponseString}");
            }

            Logger.Info("Gang Block Unlock");

            // Check for conflicts only if Flash SubRangeIndices is not blank
            if (!_parms.Ref.FlashSubRangeIndices.Equals(""))
            {
                CheckForLockConflicts();
            }
        }

        /// <summary>
        /// Only each range's start offset is tested: the loop steps by two over the start,end list
        /// and throws on the first start inside a locked block. Example: in "69632,200000", 69632
        /// is 0x11000, inside block 16 (0x10000 to 0x1FFFF), so a locked block 16 throws.
        /// </summary>
        public void CheckForLockConflicts()
        {
            GetProtectedBlocks();

            // Check for conflict in all the Flash Algo SubRangeIndices
            String[] words = _parms.Ref.FlashSubRangeIndices.Split(',');
            for (int currRange = 0; currRange < words.Length; currRange += 2)
            {
                for (int blockNum = 0; blockNum < _deviceRegions.Length; blockNum++)
                {
                    // Only check blocks with locks enabled
                    if (_deviceRegions[blockNum] == 0xFF)
                    {
                        // If this block is being locked compare all the Algo SubRangeIndicies to find conflicts
                        uint currentAddress = uint.Parse(words[currRange]);
                        if ((SpbBlockAddress(blockNum) <= currentAddress) &&
                            (SpbBlockAddress(blockNum) + SpbBlockLength(blockNum)) > currentAddress)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.PROGRAM_COMPLETE_FAILURE,
                            $"Program Flash Error - Cannot program to a locked block - Locked Block Address: {SpbBlockAddress(blockNum):X8}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: 0x8000000 / 0x10000 = 2048 blocks; turning the two 64 KB end blocks into 32
        /// blocks of 4 KB adds 30, giving 2078.
        /// </summary>
        public long SpbRegistersCount(long sizeInBytes)
        {
            // One SPB per 64K block, with the bottom and top 64K split into 16 SPBs of 4K each
            return sizeInBytes / 0x10000 + 30; 
        }

        /// <summary>
        /// Sums the lengths of all blocks before blockNumber. Example with 2078 registers: block 17
        /// starts at 16 * 0x1000 + 0x10000 = 0x20000, and block 2077 starts at 0x7FFF000, ending
        /// exactly at 0x8000000.
        /// </summary>
        public uint SpbBlockAddress(long blockNumber)
        {
            // SPB Registers handles 4K blocks at top and bottom, and 64K dies in between.
            // 16 block of 4K each and the 64K region in-between
            uint currentAddress = 0;
            for (long i = 0; i < blockNumber; i++)
            {
                if (i < 16)
                {
                    currentAddress += 0x1000;
                }
                else if (i < (_numberOfSpbRegisters - 16))
                {
                    currentAddress += 0x10000;
                }
                else
                {
                    currentAddress += 0x1000;
                }
            }

            return currentAddress;
        }

        /// <summary>
        /// Must match the steps in SpbBlockAddress: indexes below 16, and from the count minus 16
        /// upward, are 4 KB, and the rest are 64 KB.
        /// </summary>
        public uint SpbBlockLength(long blockNumber)
        {
            if (blockNumber < 16)
            {
                return 0x1000;
            }
            else if (blockNumber < (_numberOfSpbRegisters - 16))
            {
                return 0x10000;
            }

            return 0x1000;
        }

        /// <summary>
        /// Issues one single-byte SPB read per register at that block's start address (2078 reads
        /// here); only an exact 0xFF marks a block locked, any other value marks it unlocked.
        /// </summary>
        public void GetProtectedBlocks()
        {
            // Each call rewrites every entry of the table, so no result from an earlier call
            // carries over.
            for (int currentSpb = 0; currentSpb < _numberOfSpbRegisters; currentSpb++)
            {
                SQspiCommandParameters cmdParams = new SQspiCommandParameters("Read SPB Status", 0xE2, 1, 1, 1, 4, 0, 0);
                uint addr = SpbBlockAddress(currentSpb);
                spiApiResponse response = _api.ReadDataFifo(cmdParams, addr, 1, 1, out var retVal);
                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.READ_DATA_COMMAND_ERROR,
                                                      $"Read SPB Status Error - !!! - Value: {response.ResponseString}");
                }
                if (retVal[0] == 0xFF)
                {
                    _deviceRegions[currentSpb] = 0xFF;
                }
                else
                {
                    _deviceRegions[currentSpb] = 0x00;
                }
            }
        }

        #endregion

        #region IOperation Members. . . 

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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

        #endregion
    }
}
