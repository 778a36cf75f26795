/*
 * Builds an OTP memory region sized by the settings' OtpPageSize and attaches its program, read,
 * verify and blank-check operations. All four share the same API, settings and page offset. Read,
 * verify and blank check use readCommand; only program uses writeCommand.
 */
using System.Collections.Generic;

using AlgoFoundation;

using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;

using AlgoApi;

namespace Mx25X35F.AlgoMx66X45G
{
    public class AlgoMx66X45GOtp:MemoryRegionV4
    {
        public AlgoMx66X45GOtp(string name, long otpPages, IDictionary<string, string> regionFeature, AlgoFpgaApiv04 api, AlgoMx66X45GAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint memPageOffset = 0) 
                             : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, parameters.OtpPageSize, false, 0, regionFeature)
        {
            // memPageOffset goes to every operation, so all of them shift slice offsets by the
            // same amount.
            base.Operations.Add(new OtpWriteOperation(api, parameters, writeCommand, memPageOffset));

            base.Operations.Add(new OtpReadOperation(api, parameters, readCommand, memPageOffset));

            base.Operations.Add(new OtpVerifyOperation(api, parameters, readCommand, memPageOffset));

            base.BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters, readCommand, memPageOffset));
        }
    }
}
