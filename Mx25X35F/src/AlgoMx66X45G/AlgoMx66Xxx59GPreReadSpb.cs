using System;
using System.Collections.ObjectModel;

using AlbeRo.Viper.DriverInterface.Driver;

using ViperExceptions;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;

namespace Mx25X35F.AlgoMx66X45G
{
    /// <summary>
    /// Settings holder that also keeps the device object it was built from in Ref.
    /// </summary>
    public class AlgoMx66Xxx59GAlgorithmSettings : AlgoMx25AlgorithmSettings
    { 
        public Mx25X35F.AlgoMx66Xxx59G.AlgoMx66Xxx59G Ref;
        public AlgoMx66Xxx59GAlgorithmSettings(Mx25X35F.AlgoMx66Xxx59G.AlgoMx66Xxx59G classRef) : base(classRef)
        {
            Ref = classRef;
        }
    }

    /// <summary>
    /// Job step that logs the lock register and then lists ranges of blocks that are locked or
    /// unlocked by their per-block protection bits.
    /// </summary>
    [Serializable]
    public class AlgoMx66Xxx59GPreReadSpb : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Optional bool
        /// </summary>
        public bool Optional { get { return true; } }
        /// <summary>
        /// Name required for Algo interface
        /// </summary>
        public string Name { get { return "Security Settings"; } }
        /// <summary>
        /// Modifies device bool
        /// </summary>
        public bool ModifiesDevice { get { return true; } }
        /// <summary>
        /// Run Serial bool
        /// </summary>
        public bool RunSerial { get { return false; } }
        /// <summary>
        /// Enabled bool
        /// </summary>
        public bool Enabled { get; set; }


        // ---------------- ALGO PARAMETERS ---------------- //
        private AlgoApi.AlgoFpgaApiv04 _api;                        // instance of the V04 api
        private AlgoMx25AlgorithmSettings _parms;
        private long _numberOfSpbRegisters;

        // The list of register in the device
        private byte[] _deviceRegions { get; set; }
        // ------------------- END ALGO PARAMETERS -------------- //

        //------------------- ALGO PRIVATE METHODS ----------------- //
        /// <summary>
        /// Load parameters for this algo
        /// </summary>
        public AlgoMx66Xxx59GPreReadSpb(AlgoApi.AlgoFpgaApiv04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // default configurable interface settings
            Enabled = true;                                 // this algo is always active
            // The register count is derived from the user memory size. See SpbRegistersCount for
            // the formula.
            _numberOfSpbRegisters = SpbRegistersCount((_parms.PageSize * _parms.NumUserPages));
            _deviceRegions = new byte[_numberOfSpbRegisters];
        }// END constructor

        /// <summary>
        /// Read the lock register and report the SPB state of the device
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters CommandParameters;

            //============ Read Lock Register ============//
            CommandParameters = new SQspiCommandParameters("Read Lock Register", 0x2D, 0x1, 0x1, 0x1);
            spiApiResponse resp = _api.ReadDataFifo(CommandParameters, 0, 0x1, 0x1, out byte[] lockRegister);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.NotSupported, "Read Lock Register Error - !!! - Value: " + resp.ResponseString);

            Logger.Info($"Read Lock Register: 0x{lockRegister[0]:X2}");

            // Return the list of protected blocks
            GetProtectedBlocks();

            ReadSpb();
        }


        public long SpbRegistersCount(long sizeInBytes)
        {
            // One register for each 64 KiB block, plus 30 extra. For example, 64 MiB gives 1024 +
            // 30 = 1054 registers.
            return (sizeInBytes / 0x0001_0000) + 30;
        }

        /// <summary>
        /// Returns the start address of the given register index. Indices 0–15 step by 4 KiB, the
        /// middle indices step by 64 KiB, and the last 16 step by 4 KiB again. The constant
        /// 0x0000_10000 equals 0x10000.
        /// </summary>
        public uint SpbBlockAddress(long blockNumber)
        {
            uint bNum = 0;
            // Runs in time linear in blockNumber, so calling it for every index in
            // GetProtectedBlocks takes quadratic time overall.
            for (long i = 0; i < blockNumber; i++)
            {
                if (i < 16)
                {
                    bNum += 0x0000_1000;
                }
                else if (i < (_numberOfSpbRegisters - 16))
                {
                    bNum += 0x0000_10000;
                }
                else
                {
                    bNum += 0x0000_1000;
                }
            }

            return bNum;
        }

        /// <summary>
        /// Read the state of SPB. 
        /// We are using read_register 0xE2 to read the lock state of each block
        /// </summary>
        public void GetProtectedBlocks()
        {
            spiApiResponse resp;

            SQspiCommandParameters CommandParameters;


            CommandParameters = new SQspiCommandParameters("Read SPB Status", 0xE2, 0x1, 0x1, 0x1, 0x4);
            UInt32 SPB_Address = 0;

            // A first read is done and its result discarded before reading the blocks
            resp = _api.ReadDataFifo(CommandParameters, SPB_Address, 1, 1, out byte[] spb_status);

            // The loop fills _deviceRegions in index order. ReadSpb relies on it being filled
            // completely.
            for (int i = 0; i < _numberOfSpbRegisters; i++)
            {
                // read the state of the sbp
                SPB_Address = SpbBlockAddress(i);
                resp = _api.ReadDataFifo(CommandParameters, SPB_Address, 1, 1, out spb_status);
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.NotSupported, "Read SPB Status Error - !!! - Value: " + resp.ResponseString);

                // Only 0xFF counts as locked. Any other value is stored as 0x00, unlocked.
                if (spb_status[0] == 0xFF)
                {
                    // the memory is locked by SPB
                    _deviceRegions[i] = 0xFF;
                }
                else
                {
                    _deviceRegions[i] = 0x00;
                }
            }
        }

        /// <summary>
        /// Read and report SPB values
        /// </summary>
        /// <returns></returns>
        public void ReadSpb()
        {
            // Groups consecutive registers with the same value and logs one line per run. Requires
            // at least one register, because index 0 is read unconditionally.
            int startShow = 0;
            int lastShow = 0;
            int actualShow = 0;
            byte actualRegisterValue = 0;
            bool showChanged = false;

            do
            {
                if (showChanged == false)
                {
                    startShow = actualShow;
                    lastShow = actualShow;
                    actualRegisterValue = _deviceRegions[actualShow];

                    showChanged = true;
                }

                // When the value changes, the previous run is logged without advancing actualShow,
                // so the next pass starts a new run at this index.
                if (_deviceRegions[actualShow] != actualRegisterValue)
                {
                    showChanged = false;
                    Logger.Info($"Solid Lock Bit Registers {startShow} - {lastShow} == 0x{actualRegisterValue:X2}");
                }
                else
                {
                    lastShow = actualShow;
                    actualShow++;
                }

            } while (actualShow < _numberOfSpbRegisters);

            // Logs the final run, which the loop never closes.
            Logger.Info($"Solid Lock Bit Registers {startShow} - {lastShow} == 0x{actualRegisterValue:X2}");
        }// ReadSpb

        /// <summary>
        /// No user parameters to check, so this never reports a fault.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        { return false; }
        public byte[] GetData(byte[] dat)
        { return null; }
        public byte[] PutData(byte[] dat)
        { return null; }
        public string Get(string msg)
        { return null; }
        public string Put(string cmd)
        { return null; }
    }// AlgoMx66Xxx59GPreReadSpb
}// Mx25X35F.AlgoMx66X45G
