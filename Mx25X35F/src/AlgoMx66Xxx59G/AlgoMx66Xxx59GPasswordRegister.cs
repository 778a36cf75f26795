/*
 * Handles the device's 8-byte password register for program, verify and read jobs, chosen by the
 * settings' JobOperation. Run first copies Password into a byte-reversed buffer, which is what the
 * unlock and write commands send. ReadPasswordRegister reverses what it reads, so its result
 * compares directly with Password. Each branch starts by reading the lock register. When bit 0x04
 * is clear, the program and verify branches send a password unlock and require bit 0x40
 * afterwards; otherwise they write, check or log the password register. Validate checks that
 * Password holds 8 bytes, which Run expects, and passes a valid Password on to the settings' Ref
 * object.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66Xxx59G
{
    /// <summary>
    /// Enables the security register of a MX66Xxx59G device
    /// </summary>
    [Serializable]
    class AlgoMx66Xxx59GPasswordRegister : IRun
    {
        #region IRun Interface
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Eight 0xFF bytes serve both as the initial Password and as the value that marks the
        /// device register as still blank in the program branch.
        /// </summary>
        private static readonly byte[] _defaultPassword = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        private const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
                                              "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
                                              "If the device is in password protection mode, the correct password must be provided to unlock programming of the Solid Protectin bits.";

        public bool Optional => true;

        public string Name => "Security Settings";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        /// <summary>
        /// Any length can be entered here; Validate rejects anything other than 8 bytes.
        /// </summary>
        [Configurable("Password Register [64-0]", access: ConfigurationAccess.ReadWrite, helpInfo: PASS_HELP_TEXT, presentation: ConfigurationPresentation.FieldInline)]
        public byte[] Password { get; set; }
        #endregion

        #region Variables
        private AlgoFpgaApiv04 _api;
        private AlgoMx25AlgorithmSettings _parms;
        /// <summary>
        /// Sized from _defaultPassword, so it always holds 8 bytes; Run refills it before
        /// reversing, so repeated runs do not compound the reversal.
        /// </summary>
        private byte[] _littleEndianPassword = new byte[_defaultPassword.Length];
        #endregion

        public AlgoMx66Xxx59GPasswordRegister(AlgoFpgaApiv04 api, AlgoMx25AlgorithmSettings parms)

        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // The static default array itself is assigned, not a copy.
            Password = _defaultPassword;
        }

        public void Run()

        {
            var index = 0;

            // The loop runs once per byte of _defaultPassword, so exactly the first 8 bytes of
            // Password are copied.
            foreach (var singleByte in _defaultPassword)
            {
                _littleEndianPassword[index] = Password[index];
                index += 1;
            }

            // For Password 01 02 03 04 05 06 07 08 the buffer becomes 08 07 06 05 04 03 02 01, the
            // order sent by the unlock and write commands.
            Array.Reverse(_littleEndianPassword);

            switch (_parms.JobOperation)

            {
                case JobOperation.Program:

                    {
                        SQspiCommandParameters readLockReg = new SQspiCommandParameters("Read Lock Register", 0x2D, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);
                        var response = _api.ReadDataFifo(readLockReg, 0, 1, 1, out byte[] respData);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, "Read Lock Register Error - !!! - Value: " + response.ResponseString);
                        }

                        // With bit 0x04 clear, the branch attempts an unlock and then breaks, so
                        // it never reaches the password write or comparison below.
                        if ((respData[0] & 0x04) == 0)
                        {
                            SQspiCommandParameters passUnlock = new SQspiCommandParameters("Password Unlock", 0x29, 0x01, 0x01, 0x01, 0x04, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);
                            response = _api.WriteCmdFifoData(passUnlock, 0, _littleEndianPassword, true, true);

                            if (response.Fail)
                            {
                                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, "Password Unlock Error - !!! - Value: " + response.ResponseString);
                            }

                            readLockReg = new SQspiCommandParameters("Read Lock Register", 0x2D, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);
                            response = _api.ReadDataFifo(readLockReg, 0, 1, 1, out respData);

                            if (response.Fail)
                            {
                                throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, "Read Lock Register Error - !!! - Value: " + response.ResponseString);
                            }

                            // The lock register is read again after the unlock, and the job fails
                            // unless bit 0x40 of the new value is set: 0x40 passes, 0x00 fails.
                            if ((respData[0] & 0x40) != (0x40))
                            {
                                throw new ViperException(ErrorCodes.StandardAlgorithmFailVerifyCommonPostMfg, "Password Unlock Error - Unable to unlock SPBLKDN# - Password used: " + _api.CreateStringFromBuffer("", Password));
                            }

                            break;
                        }

                        // Reached only with bit 0x04 set; a non-default Password is written only
                        // when the device register still reads as all 0xFF.
                        if (!Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {
                            SQspiCommandParameters writePassReg = new SQspiCommandParameters("Write Password Register", 0x28, 0x01, 0x01, 0x01, 0x04, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);
                            response = _api.WriteCmdFifoData(writePassReg, 0, _littleEndianPassword, true, true);

                            if (response.Fail)
                            {
                                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, "Program Password Register Error - !!! - Value: " + response.ResponseString);
                            }

                            break;
                        }

                        // Fails only when the requested and stored passwords are both non-default
                        // and differ. A default Password, or one matching the stored value, leaves
                        // the device untouched. This condition can read the register up to two
                        // times, plus once more for the message.
                        if (!Password.SequenceEqual(_defaultPassword) && !ReadPasswordRegister().SequenceEqual(_defaultPassword) && !Password.SequenceEqual(ReadPasswordRegister()))
                        {
                            throw new ViperException(ErrorCodes.StandardAlgorithmFailVerifyCommonPostMfg, "Program Password Register Error - Password Register already programmed - Password: " + _api.CreateStringFromBuffer("", ReadPasswordRegister()));
                        }

                        break;
                    }
                case JobOperation.Verify:

                    {
                        SQspiCommandParameters readLockReg = new SQspiCommandParameters("Read Lock Register", 0x2D, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);
                        var response = _api.ReadDataFifo(readLockReg, 0, 1, 1, out byte[] respData);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, "Read Lock Register Error - !!! - Value: " + response.ResponseString);
                        }

                        // The same unlock path as in the program branch, since (x & 0x04) != 0x04
                        // holds exactly when the bit is clear; only the error code for a failed
                        // 0x40 check differs.
                        if ((respData[0] & 0x04) != (0x04))
                        {
                            SQspiCommandParameters passUnlock = new SQspiCommandParameters("Password Unlock", 0x29, 0x01, 0x01, 0x01, 0x04, 0x00, 0x00, 0x05, 0x06, 0xFE, 0x00, 0xFF);
                            response = _api.WriteCmdFifoData(passUnlock, 0, _littleEndianPassword, true, true);

                            if (response.Fail)
                            {
                                throw new ViperException(ErrorCodes.StandardAlgorithmFailExecute, "Password Unlock Error - !!! - Value: " + response.ResponseString);
                            }

                            readLockReg = new SQspiCommandParameters("Read Lock Register", 0x2D, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);
                            response = _api.ReadDataFifo(readLockReg, 0, 1, 1, out respData);

                            if (response.Fail)
                            {
                                throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, "Read Lock Register Error - !!! - Value: " + response.ResponseString);
                            }

                            if ((respData[0] & 0x40) != (0x40))
                            {
                                throw new ViperException(ErrorCodes.StandardAlgorithmFailVerifyPassword, "Verify Password Register Error - Unable to unlock SPBLKDN# - Password used: " + _api.CreateStringFromBuffer("", Password));
                            }

                            break;
                        }

                        // All 8 bytes are compared, already back in Password's order, so a default
                        // Password passes only while the register still reads all 0xFF.
                        var actualPassword = ReadPasswordRegister();

                        if (!Password.SequenceEqual(actualPassword))
                        {
                            throw new ViperException(ErrorCodes.StandardAlgorithmFailVerifyPassword, "Verify Password Register Error - Password does not match - Expected: " + _api.CreateStringFromBuffer("", Password) + ", Actual: " + _api.CreateStringFromBuffer("", actualPassword));
                        }

                        Logger.Info("Password Register Value: " + _api.CreateStringFromBuffer("", actualPassword));

                        break;
                    }
                // Sends no command beyond the two reads; the register is logged only when bit 0x04
                // is set, and nothing is logged otherwise.
                case JobOperation.Read:
                    {
                        SQspiCommandParameters readLockReg = new SQspiCommandParameters("Read Lock Register", 0x2D, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);
                        var response = _api.ReadDataFifo(readLockReg, 0, 1, 1, out byte[] respData);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, "Read Lock Register Error - !!! - Value: " + response.ResponseString);
                        }

                        if ((respData[0] & 0x04) == (0x04))
                        {
                            Logger.Info("Read Password Register: " + _api.CreateStringFromBuffer("", ReadPasswordRegister()));
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Requests 8 bytes, throws on a failed response or any length other than 8, and returns
        /// the bytes reversed, mirroring the reversal Run applies before sending.
        /// </summary>
        private byte[] ReadPasswordRegister()

        {
            SQspiCommandParameters readPassReg = new SQspiCommandParameters("Read Password Register", 0x27, 0x01, 0x01, 0x01, 0x04, 0x00, 0x08);
            var response = _api.ReadDataFifo(readPassReg, 0, 1, 8, out byte[] data);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, "Read Password Register Error - !!! - Value: " + response.ResponseString);
            }

            if (data.Length != 8)
            {
                throw new ViperException(ErrorCodes.StandardAlgorithmFailToResetDevice, $"Read Password Register Error - Expected length of data does not match - Expected: {8}, Actual: {data.Length}");
            }

            // Device bytes 08 07 06 05 04 03 02 01 come back as 01 02 03 04 05 06 07 08, matching
            // Password as configured.
            return data.Reverse().ToArray();
        }

        /// <summary>
        /// Returns true when the definition is invalid: a 6-byte Password adds error 200 and
        /// returns true. Only an 8-byte Password is pushed into _parms.Ref, cast to AlgoMx25X35F,
        /// so an invalid one leaves whatever value was there before.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            var isDefinitionInvalid = false;

            if (Password.Length != _defaultPassword.Length)
            {
                isDefinitionInvalid = true;

                errors.Add(new DriverValidationError(200, $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
            }
            else
            {
                ((AlgoMx25X35F)_parms.Ref).Password = Password;
            }

            return isDefinitionInvalid;
        }

        /// <summary>
        /// Always returns false and adds no errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
