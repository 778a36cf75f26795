/*
 * Clears the flash's block protection before programming. Run reads the lock register and refuses
 * if SPB lock-down is set; otherwise it sends a gang unlock for the dynamic protection bits and
 * then a clear of all SPBs. The constructor precomputes the SPB count from the settings' page size
 * and page count. Two helpers use that count: one maps an SPB index to its sector or block start
 * address, and one renders an SPB value as text.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoApi;
using AlgoDioBase;
using AlgoCaltatraMx25;
using AlbeRo.LumenX.Utilities;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66U1G9xG
{
    [Serializable]
    public class AlgoMx66U1G9xG_ClearSpb : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;
        /// <summary>
        /// The SPB count for the whole flash, fixed at construction; GetAddressFromRegionIndex uses
        /// it to find where the top 4KB sectors begin.
        /// </summary>
        private long _numberOfSpb;

        public bool Optional { get { return true; } }
        public bool Enabled { get; set; }
        public string Name { get { return "Clear Device Register"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }


        public AlgoMx66U1G9xG_ClearSpb(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _numberOfSpb = SpbRegistersCount(_parms.PageSize * _parms.NumUserPages);
        }

        /// <summary>
        /// The lock-down check comes first, so a locked device throws DEVICE_LOCKED before any
        /// write is sent. Each write step throws on failure, so the SPB clear never runs after a
        /// failed gang unlock.
        /// </summary>
        public void Run()
        {
            //Clear SPB if lock down is not set
            SQspiCommandParameters spiSpbLockRegRead = new SQspiCommandParameters("Read Lock Register", 0x2D, 1, 0, 1, 0, 0, 0);
            spiApiResponse getLockRegState;
            byte[] readLockState;
            getLockRegState = _api.ReadDataFifo(spiSpbLockRegRead, 0, 1, 2, out readLockState);
            if (getLockRegState.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.READ_FAIL, "Fail to Read Lock Register - " + getLockRegState.ResponseString);
            }
            // SPBLKDN (bit 6) at 0 is lock-down, whatever the other bits of the low byte.
            if ((readLockState[0] & 0x40) == 0x00)     // 0x40 = 0b01000000 - SPBLKDN: 0 - Freeze SPB, locked state, unchangeable
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.DEVICE_LOCKED, "Fail to Clear SPB - Device is in SPB Lock Down");
            }
            // Both write commands are sent with an empty data array.
            SQspiCommandParameters spiClearDyn = new SQspiCommandParameters("Gang Unlock", 0x98, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0, 255);
            spiApiResponse unlockDynamicResponse = _api.WriteCmdFifoData(spiClearDyn, 0, Array.Empty<byte>(), true, true);
            if (unlockDynamicResponse.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.WRITE_FAIL, $" Failed to clear Dynamic Protection Bits - Status: {unlockDynamicResponse.ResponseValue.ToString("X")}  ");
            }

            SQspiCommandParameters spiClearSpb = new SQspiCommandParameters("Clear SPB", 0xE4, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0, 255);
            spiApiResponse unlockSPbResponse = _api.WriteCmdFifoData(spiClearSpb, 0, Array.Empty<byte>(), true, true);
            if (unlockSPbResponse.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.WRITE_FAIL, $" Failed to clear Solid Protection Bits - Status: {unlockSPbResponse.ResponseValue.ToString("X")}  ");
            }
        }

        /// <summary>
        /// 0xFF is the protected value and gets a label; other values print as two hex digits with
        /// no 0x prefix.
        /// </summary>
        private string FormatSpbValue(byte spbValue)
        {
            if (spbValue == 0xFF)
            {
                return "0xFF - Protected";
            }
            else
            {
                return $"{spbValue:X2}";
            }
        }
        /// <summary>
        /// Worked for 1054 SPBs: indexes 0-15 give 0x0-0xF000. Indexes 16-1038 give (i-15)*64KB, so
        /// 16 maps to 0x10000 and 1038 to 0x3FF0000, the start of the top 64KB. Indexes 1039-1053
        /// give 0x3FF0000 plus (i-1038)*4KB, ending at 0x3FFF000.
        /// </summary>
        private long GetAddressFromRegionIndex(int regionIndex)
        {
            if (regionIndex <= 15) // bottom - 4KB sectors. 15 = 16 sectors - 1
            {
                return regionIndex * 0x1000; // 0x1000 = 4KB
            }
            else if (regionIndex <= (_numberOfSpb - 16)) // middle - 64KB sectors
            {
                return (regionIndex - 15) * 0x10000; // 0x10000 = 64KB
            }
            else // top - 4KB sectors
            {
                return (regionIndex - (_numberOfSpb - 16)) * 0x1000 + (_numberOfSpb - 31) * 0x10000; // 0x1000 = 4KB, 0x10000 = 64KB
            }
        }
        /// <summary>
        /// One SPB per 64KB block, plus 30 because the bottom and top 64KB each split into sixteen
        /// 4KB sectors, so 2 blocks become 32 entries. For 64 MiB: 1024 + 30 = 1054.
        /// </summary>
        private long SpbRegistersCount(long sizeInBytes)
        {
            return sizeInBytes / 0x10000 + 30; // 0x10000 = 64KB
        }

        public bool Validate(System.Collections.ObjectModel.Collection<AlbeRo.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<AlbeRo.Viper.DriverInterface.Driver.DriverValidationError> errors)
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
        public String Get(string msg)
        {
            return null;
        }
        public String Put(String cmd)
        {
            return null;
        }

        protected readonly static DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
