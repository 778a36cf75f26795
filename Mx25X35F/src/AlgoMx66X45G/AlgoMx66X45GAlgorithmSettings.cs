using AlgoApi;
using AlgoDioBase;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoCaltatraMx25;

namespace Mx25X35F.AlgoMx66X45G
{
    /// <summary>
    /// AlgoMx66X45GAlgorithmSettings contains all Algo members that can be used by VIPER for a job.
    /// It also contains those members that can be used by the user to control the Algo's operations.
    /// </summary>
    public class AlgoMx66X45GAlgorithmSettings : AlgoMx25AlgorithmSettings
    {
        /// <summary>
        /// Back-reference to the owning algorithm. The SPB clear reads the configured Password
        /// through it.
        /// </summary>
        public AlgoMx66X45G Ref;

        /// <summary>
        /// Initializes the settings for the given algorithm instance with empty register masks.
        /// </summary>
        public AlgoMx66X45GAlgorithmSettings(AlgoMx66X45G classRef) : base(classRef)
        {
            Ref = classRef;
            // All masks start empty, so no register bit may be changed until Init assigns the
            // device-specific masks.
            ConfigurationRegister2Mask = 0;
            LockRegisterMask = 0;
            // Empty array, not null, so code reading the mask before Init sees zero length.
            FastBootRegisterMask = new byte[] { };
        }
    }
}
