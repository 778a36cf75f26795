/*
 * Erases the user array in 64 KB blocks and, when the settings allow it, the security sectors
 * whose lock bits are clear. 4-byte addressing is turned on for the block loop, turned off around
 * the security erase, and turned back on at the end. The loop issues one EraseDevice call per
 * batch of sixteen blocks and checks each batch with EndVerifyData, throwing EraseFailed with the
 * batch base address on failure. Security sectors are chosen from a single Status Register 2 read,
 * using the same bits 3 to 5 that the register-clearing step leaves out of its verify.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using static AlgoCaltatraMx25.CaltatraMx25CommandSet;

namespace Mx25X35F.AlgoMx66U1G9xG
{
    [Serializable]
    public class AlgoMx66U1G9xG_Erase : IRun
    {
        private IAlgoFpgaV04 _apiV04;
        private AlgoMx25AlgorithmSettings _parms;
        /// <summary>
        /// Backing field for Enabled; it starts true.
        /// </summary>
        private bool _enabled = true;

        public bool Optional { get { return false; } }
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public string Name => "Erase";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public AlgoMx66U1G9xG_Erase(IAlgoFpgaV04 apiV04, AlgoMx25AlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
        }
        #region Run
        // This is destructive.  When executed, the erased bytes of flash cannot be recovered.
        public void Run()
        {
            // Entered before the block loop so block addresses are sent while 4-byte mode is on;
            // the response of this write is discarded.
            AlgoApi.SQspiCommandParameters addrMode = new AlgoApi.SQspiCommandParameters("Enter 4-byte Mode", (uint)CaltatraMx25CommandSet.Commands.EN4B_B7H, 1, 0, 0, 0, 0, 0, 5, 6, 0xFE, 0, 0xFF);
            _apiV04.WriteCmdFifoData(addrMode, 0x00, new byte[0], false, true);

            #region Erase 64K Blocks
            ////Erase 64K Sector
            uint maxEraseCnt = 16;
            var erase64K = new AlgoApi.SQspiCommandParameters("Block Erase Command - 64K", (uint)CaltatraMx25CommandSet.Commands.Block_Erase_D8H, 1, 1, 1, 0x4, 0, 0,
                5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
            
            // NumUserPages / 256 is the block limit; integer division drops any remainder, and
            // fewer than 256 pages skips the loop. Example: 262144 pages give a limit of 1024, so
            // blockIndex takes 0, 16, ... 1008 over 64 calls, with base addresses 0x0 through
            // 0x3F00000.
            for (uint blockIndex = 0; blockIndex < _parms.NumUserPages / 256; blockIndex += maxEraseCnt)
            {
                var baseAddr = blockIndex * 65536;
                _apiV04.EraseDevice(erase64K, maxEraseCnt, 65536U, baseAddr, 65536U, 8000);
                // Each batch is checked before the next starts, so a failure stops the erase with
                // later blocks untouched and reports the first address of the failing batch.
                var response = _apiV04.EndVerifyData(20000);
                if (response.Fail) { throw new ViperException(ErrorCodes.EraseFailed, $" {response.ResponseString} at address 0x{baseAddr:X} "); }
            }
            #endregion Erase 64K Blocks


            #region Erase 4K Blocks (4, 8K + 4, 4K)
            //Erase 64K block sectors. Blocks that have been previously locked need to be unlocked to complete the erase.
            if (_parms.SecurityAreaErasable)
            {
                // Security sectors are addressed with 4-byte mode off. The mode is re-entered
                // after this branch whether or not the branch ran.
                AlgoApi.SQspiCommandParameters addrModeExit = new AlgoApi.SQspiCommandParameters("Exit 4-byte Mode", (uint)CaltatraMx25CommandSet.Commands.EX4B_E9H, 1, 0, 0, 0, 0, 0, 5, 6, 0xFE, 0, 0xFF);

                //Execute 4 Byte Mode Exit Command
                var response = _apiV04.WriteCmdFifoData(addrModeExit, 0x00, new byte[0], false, true);

                var erase4K = new AlgoApi.SQspiCommandParameters("Security Erase CommandK", (uint)CaltatraMx25CommandSet.Commands.SEC_Erase_44H, 1, 1, 1, 0x3, 0, 0,
                5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                var cmdRsr2 = new AlgoApi.SQspiCommandParameters("Read Status Register 2", (uint)CaltatraMx25CommandSet.Commands.RDSR2_35H, 1, 0, 1, 0, 0, 0);
                // Read once before the loop; the same byte decides all three sectors and is not
                // refreshed between erases.
                _apiV04.ReadDataFifo(cmdRsr2, 0x00, 1, 1, out byte[] readStatus2);
         

                //The security erase sectors are independently lockable/unlockable from the regular array.
                //Create a lock bit mask to handle locked or current unlocked sectors. 
                byte lockBitMask = 0x08;

                //Step thru the security sectors and erase the unlocked ones
                for (uint sectorIndex = 1; sectorIndex < 4; sectorIndex++)
                {
                    // The mask starts at 0x08 and shifts left each pass, so sectors 1, 2 and 3
                    // test bits 0x08, 0x10 and 0x20, and a set bit skips that sector. Example:
                    // readStatus2 = 0x10 erases only sectors 1 and 3, at 0x1000 and 0x3000.
                    if ((readStatus2[0] & lockBitMask) == 0)
                    {
                        // The loop starts at index 1, so this code never erases sector address 0.
                        var baseAddr = sectorIndex * 4096;
                        _apiV04.EraseDevice(erase4K, 1, 512U, baseAddr, 512U, 8000);
                        response = _apiV04.EndVerifyData(20000);
                        if (response.Fail) { throw new ViperException(ErrorCodes.EraseFailed, $" {response.ResponseString} at address 0x{baseAddr:X} "); }
                    }
                    lockBitMask <<= 1;
                }
            }

            //Enter 4 Byte Mode
            addrMode = new AlgoApi.SQspiCommandParameters("Enter 4-byte Mode", (uint)CaltatraMx25CommandSet.Commands.EN4B_B7H, 1, 0, 0, 0, 0, 0, 5, 6, 0xFE, 0, 0xFF);
            // Runs after both regions, so the step ends with 4-byte mode on, the same mode
            // ClearStatusRegister4 leaves the device in.
            _apiV04.WriteCmdFifoData(addrMode, 0x00, new byte[0], false, true);
            #endregion Erase 4K Blocks
        }
        #endregion

        /// <summary>
        /// Adds nothing to errors and returns false; the remaining interface members are stubs that
        /// return false or null.
        /// </summary>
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
