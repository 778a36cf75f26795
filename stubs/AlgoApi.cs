// Stand-in for the programmer host's FPGA API declarations (namespace AlgoApi), which are not available here.
// Only the members the drivers call: the SPI command description, the responses and the two API interfaces.
// The device behind them is AlgoFpgaApiv04 (AlgoFpgaApiv04.cs).

namespace AlgoApi
{
    /// <summary>
    /// One SPI command as the FPGA sends it. Positions: name, opcode, lanes of the command, address
    /// and data phases, address bytes, mode bytes, dummy cycles, then for commands that program or
    /// erase the status poll the FPGA runs after them (read status opcode, write enable opcode, poll
    /// mask, expected value, pattern mask).
    /// </summary>
    [Serializable]
    public class SQspiCommandParameters
    {
        public SQspiCommandParameters(string nameString, uint instruction, int instrLength, int addressLanes = 0, int dataLength = 0, int addressLength = 0,
                                      int dummyLength = 0, int modeLength = 0, uint modeDataRate = 0, uint addressDataRate = 0, uint dataDataRate = 0,
                                      uint dummyDataRate = 0, uint instructionDataRate = 0)
        {
            NameString = nameString;
            Instruction = instruction;
            InstrLength = instrLength;
            AddressLength = addressLength;
        }

        public string NameString { get; }

        public uint Instruction { get; }

        /// <summary>
        /// Lanes the opcode is sent on (1, 4 or 8; 0 for a read with no command).
        /// </summary>
        public int InstrLength { get; }

        /// <summary>
        /// Address bytes sent after the opcode.
        /// </summary>
        public int AddressLength { get; }
    }

    public enum SPECIAL_READ_ACCESS
    {
        MANAGED
    }

    /// <summary>
    /// Result of one FPGA call; on success ResponseValue holds the device's status register.
    /// </summary>
    public class spiApiResponse
    {
        public spiApiResponse(bool fail, string responseString, uint responseValue)
        {
            Fail = fail;
            ResponseString = responseString;
            ResponseValue = responseValue;
        }

        public bool Fail { get; }

        public string ResponseString { get; }

        public uint ResponseValue { get; }
    }

    public class apiResponseDetails
    {
        public apiResponseDetails(byte[] responseData)
        {
            ResponseData = responseData;
        }

        public byte[] ResponseData { get; }
    }

    public interface IAlgoApi
    {
        string CreateStringFromBuffer(string prefix, byte[] buffer);

        /// <summary>
        /// Sends the command with the numBytes low bytes of value as data, most significant first.
        /// </summary>
        spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, int numBytes);

        apiResponseDetails ReadSpecialData(byte command, int numBytes, int timeout, SPECIAL_READ_ACCESS access);
    }

    /// <summary>
    /// The V04 FPGA. Addresses of the data calls (BeginWriteData, BeginVerifyData, ReadData) count
    /// pages of pageSize bytes; addresses of the command calls count bytes. The data of a write or
    /// verify is not passed by the caller: the host streams it to the FPGA before the call.
    /// </summary>
    public interface IAlgoFpgaV04 : IAlgoApi
    {
        spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint addr, int numOfPages, int sliceSize, out byte[] readData);

        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint addr, byte[] wrData, bool endCommand = true, bool waitForFpgaDone = true);

        spiApiResponse EraseDevice(SQspiCommandParameters command, uint numBlocks, uint blockSize, uint address, uint blockStep, int timeoutMs);

        /// <summary>
        /// Waits for the erase, write or verify started last and answers its result.
        /// </summary>
        spiApiResponse EndVerifyData(int timeoutMs);

        spiApiResponse BeginWriteData(SQspiCommandParameters command, long numSlices, long pageSize, long address, long chunkSize);

        spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numSlices, long pageSize, long sliceSize, long address, long chunkSize);

        spiApiResponse ReadData(SQspiCommandParameters command, uint address, uint numSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs);

        void EnableWren2(int enable = 1, int command = 65, int option1 = 0, int option2 = 0, int option3 = 0);

        /// <summary>
        /// Drives a pin of the socket (EX1, EX9 ...) high or low, for sequences the command FIFO
        /// cannot send.
        /// </summary>
        void SetPin(string pin, bool level);

        bool ReadPin(string pin);

        /// <summary>
        /// Switches the supply of the device in the socket.
        /// </summary>
        spiApiResponse SetDeviceSupply(bool on, AlgoFoundation.VoltageLevel ioVoltage);
    }
}
