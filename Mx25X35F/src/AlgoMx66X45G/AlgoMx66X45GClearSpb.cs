using AlgoApi;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Logger;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66X45G
{
    /// <summary>
    /// Clears the Security and Lockdown block for a Macronix Part if they exist. This member is inserted into the Queue (marked for run) in the Algo's Initilize method.
    /// </summary>
    [Serializable]
    internal class AlgoMx66X45GClearSpb : IRun, IOperation
    {
        /// <summary>
        /// Every command in Run goes through this API reference.
        /// </summary>
        AlgoFpgaApiv04 _api;

        AlgoMx66X45GAlgorithmSettings _parms;

        /// <summary>
        /// Used by VIPER to determine whether or not to run these operation.
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// The name the operation's name to identify it in the output.
        /// </summary>
        public string Name => "Clear Device Register";

        /// <summary>
        /// Determines whether or not the operation modifies the device.
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Instructs the IRun method (defined below) to communicate with the device partent Algo serially. Must be set to false if the operation is defined in terms of the Algo's API.
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// A flag that indicates whether to execute the pre operation.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Constructs an instance of AlgoMx66X45GClearSpb. Include an AlgoFpgaApi reference to the device specific Algo, and settings reference for reporting final state.
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        public AlgoMx66X45GClearSpb(AlgoFpgaApiv04 api, AlgoMx66X45GAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // The operation starts enabled, which matches the property's initializer.
            Enabled = true;
        }

        /// <summary>
        /// Sends the SPB clear command.
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters command = new SQspiCommandParameters("Read Security Register",
                0x2B,   /* Opcode */
                1,      /* Opcode lanes */
                1,      /* Address lanes */
                1,      /* Data lanes */
                0,      /* Address size in bytes */
                0,
                0);
            
            // Reads one byte of the security register with no address bytes. A failed read throws
            // before cmdResponse is used.
            var res = _api.ReadDataFifo(command, 0, 1, 1, out byte[] cmdResponse);
            if (res.Fail)
                throw new ViperException(ErrorCodes.DEVICE_COMMUNICATION_FAIL, $"Read Security Register Error - !!! Value: {res.ResponseValue}");
            // Only when WPSEL (bit 7) is set does the device use sector protection, so the unlock
            // and SPB clear run only in that mode. Otherwise Run does nothing.
            if ((cmdResponse[0] & 0b1000_0000) == 0b1000_0000) // Check WPSEL Bit
            {
                SQspiCommandParameters readLockRegister = new SQspiCommandParameters("Read Lock Register",
                0x2D,   /* Opcode */
                1,      /* Opcode lanes */
                1,      /* Address lanes */
                1,      /* Data lanes */
                0,      /* Address size in bytes */
                0,
                0);

                // The lock register is read to find out whether password protection mode is
                // active.
                res = _api.ReadDataFifo(readLockRegister, 0, 1, 1, out cmdResponse);
                if (res.Fail)
                    throw new ViperException(ErrorCodes.DEVICE_COMMUNICATION_FAIL, $"Read Lock Register Error - !!! Value: {res.ResponseValue}");
                
                // True only when bit 2 is 0, that is, password protection mode lock is enabled.
                // Example: 0xFB | 0xFB = 0xFB matches, while 0xFF does not.
                if ((cmdResponse[0] | 0b1111_1011) == 0b1111_1011) // Password Protection Mode Lock Bit is Enabled
                {
                    Logger.Info($"Password Protection Enable, Lock Register value from device: {cmdResponse[0]:X2}");

                    command = new SQspiCommandParameters("Password Unlock",
                    0x29,   /* Opcode */
                    1,      /* Opcode lanes */
                    1,      /* Address lanes */
                    1,      /* Data lanes */
                    4,      /* Address size in bytes */
                    0,
                    0,
                    5,      /* Busy bit */
                    6,      /* Status register */
                    0xFE,   /* Busy mask */
                    0x00,   /* Busy value */
                    0xFF);  /* Status mask */

                    // The configured password is sent in reversed byte order, with a 4-byte
                    // address of 0 and busy mask 0xFE.
                    res = _api.WriteCmdFifoData(command, 0, _parms.Ref.Password.Reverse().ToArray(), true, true);
                    if (res.Fail)
                        throw new ViperException(ErrorCodes.DIO_COMMAND_FAIL, $"Failed to Send PASSULK Command - Status:0x{res.ResponseValue:X8} - {res.ResponseString}");

                    readLockRegister = new SQspiCommandParameters("Read Lock Register",
                    0x2D,   /* Opcode */
                    1,      /* Opcode lanes */
                    1,      /* Address lanes */
                    1,      /* Data lanes */
                    0,      /* Address size in bytes */
                    0,
                    0);

                    // The lock register is read again to confirm that the unlock took effect.
                    res = _api.ReadDataFifo(readLockRegister, 0, 1, 1, out cmdResponse);
                    if (res.Fail)
                        throw new ViperException(ErrorCodes.DEVICE_COMMUNICATION_FAIL, $"Read Lock Register Error - !!! Value: {res.ResponseValue}");
                    
                    // True only when bit 6 (SPBLKDN) is 0 after the unlock. The job then stops,
                    // because the SPBs could not be cleared.
                    if ((cmdResponse[0] | 0b1011_1111) == 0b1011_1111) // Password Unlock failed
                        throw new ViperException(ErrorCodes.WAFER_INSERTION_ERROR,
                            $"The Device is in Password Protection Mode, PASSULK command with the configured password failed to unlock the SPB Lock Bit - Lock Register (7-0) :0x{cmdResponse[0]:X}");
                }
                // Gang unlock is sent with no data and is busy-polled (mask 0xFC) before the SPB
                // clear is issued.
                command = new SQspiCommandParameters("Gang Unlock",
                0x98,   /* Opcode */
                1,      /* Opcode lanes */
                1,      /* Address lanes */
                1,      /* Data lanes */
                0,      /* Address size in bytes */
                0,
                0,
                5,      /* Busy bit */
                6,      /* Status register */
                0xFC,   /* Busy mask */
                0x00,   /* Busy value */
                0xFF);  /* Status mask */

                // An empty data array means only the opcode is sent.
                var cmdRes = _api.WriteCmdFifoData(command, 0, new byte[] { }, true, true);

                if (cmdRes.Fail)
                    throw new ViperException(ErrorCodes.DIO_COMMAND_FAIL, $" Failed to clear Dynamic Protection Bits - Status: {cmdRes.ResponseValue:X}");

                // Clears all solid protection bits. A failed status throws, so the job does not
                // continue with protected sectors.
                command = new SQspiCommandParameters("Clear SPB",
                   0xE4,   /* Opcode */
                   1,      /* Opcode lanes */
                   1,      /* Address lanes */
                   1,      /* Data lanes */
                   0,      /* Address size in bytes */
                   0,
                   0,
                   5,      /* Busy bit */
                   6,      /* Status register */
                   0xFC,   /* Busy mask */
                   0x00,   /* Busy value */
                   0xFF);  /* Status mask */


                cmdRes = _api.WriteCmdFifoData(command, 0, new byte[] { }, true, true);
                if (cmdRes.Fail)
                    throw new ViperException(ErrorCodes.DIO_COMMAND_FAIL, $"Failed to clear Solid Protection Bits - Status: {cmdRes.ResponseValue:X}");
            }
        }

        /// <summary>
        /// Validates that the Algo memory is in a valid state.  
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Validation always reports false for this operation.
            return false;
        }

        /// <summary>
        /// Possibly for Algo's that perform tests, determines whether the overalgo passed or failed.
        /// </summary>
        /// <param name="errors">Collection of validation parameters, that are passed to the user.</param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Test always returns false.
            return false;
        }

        /// <summary>
        /// Used for operations performed between the core and Algo's. Not used in this Algo and most Algo's.
        /// </summary>
        /// <param name="dat">A byte array containing passed data.</param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Used for operations performed between the core and Algo's. Not used in this Algo and most Algo's.
        /// </summary>
        /// <param name="dat">A byte array containing passed data.</param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Used for operations performed between the core and Algo's. Not used in this Algo and most Algo's.
        /// </summary>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Used for operations performed between the core and Algo's. Not used in this Algo and most Algo's.
        /// </summary>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// The logger is static and shared by every instance of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    }
}
