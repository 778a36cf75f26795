/*
 * Handles the device's one-time-programmable password register during a job. Run takes the job
 * operation from the shared settings and, for Program, Verify and Read, first reads the lock
 * register to see whether password protection mode is on. Outside that mode, Program writes the
 * configured Password only when it differs from the all-0xFF default and the device still reads
 * all 0xFF, then reads it back to verify. Verify only reads and compares, and Read copies the
 * device value into Password. Bytes are reversed on both write and read, so Password keeps the
 * order a read returns.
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

namespace Mx25X35F
{
    #region Password Register
    [Serializable]
    public class AlgoMx25X35FPasswordRegister : IRun, IOperation
    {
        #region DAIO
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion DAIO

        #region Private Data Members
        private const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail." +
                "\nIf the password register of the device has already been programmed, the correct password must be provided for verification." +
                "\nIf the device is in password protection mode, the correct password must be provided to unlock programming of the Solid Protectin bits.";
        #endregion




        #region AlgoInterface Implementation
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public string Name
        {
            get
            {
                return "Security Settings";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }
        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// The dependency names the same label that WriteProtectionSelect carries in
        /// AlgoMx25X35FSecurityRegister, with a Not_Equal true condition.
        /// </summary>
        [Configurable("Password Register [64-0]", ConfigurationPresentation.HexadecimalSpaced, ConfigurationAccess.Show_ReadOnly_PermLocked_Hex,
            Help = PASS_HELP_TEXT),
            DependentConfigurable("Write Protection Select (0x80)", Condition.Not_Equal, true)]
        public byte[] Password { get; set; }

        /// <summary>
        /// All 0xFF serves both as the default setting and as the value treated as an unprogrammed
        /// register. Its length of eight is the length Validate requires of Password.
        /// </summary>
        private static readonly byte[] _defaultPassword = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private AlgoApi.IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;

        /// <summary>
        /// Command byte for the lock register read in PasswordProtectionModeEnabled. The address
        /// flag below never changes that read.
        /// </summary>
        private byte _readLockRegCommand = 0x2D;
        private byte _readPassRegCommand = 0x27;
        private byte _writePassRegCommand = 0x28;
        /// <summary>
        /// When true, both the read and the write of the password register use the alternate
        /// SQspiCommandParameters sets; when false, the shorter sets are used.
        /// </summary>
        private bool _addressBytesInPassRegCommands;

        /// <summary>
        /// Password starts as the shared default array, so until another value is configured
        /// Program writes nothing and only verifies.
        /// </summary>
        public AlgoMx25X35FPasswordRegister(AlgoApi.IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms, bool addressBytesInPassRegCommands = false)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            Password = _defaultPassword;
            _addressBytesInPassRegCommands = addressBytesInPassRegCommands;
        }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // In password protection mode the password register is not read here, so Program
                    // and Verify do nothing.
                    if (!PasswordProtectionModeEnabled())
                    {
                        // The register is OTP, so the write happens only on an unprogrammed
                        // device. If the device already holds a different password, nothing is
                        // written and the verify below throws.
                        if (!Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {
                            // The bytes are sent in reverse order: a Password of 01 02 … 08 goes
                            // out as 08 07 … 01. ReadPasswordRegister reverses again, so the
                            // read-back compares in the configured order.
                            var pass = Password.Reverse().ToArray();
                            var writeReg = new SQspiCommandParameters("Write Password", _writePassRegCommand, 1, 0, 1, 0, 0, 0, 5, 6, 0xFC, 0x0, 0xFF);
                            if (_addressBytesInPassRegCommands)
                            {
                                writeReg = new SQspiCommandParameters("Write Password", _writePassRegCommand, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x0, 0xFF);
                            }
                            // A failed write throws TestFailure before any verify, so no read-back
                            // is attempted.
                            var apiResponse = _api.WriteCmdFifoData(writeReg, 0, pass, true, true);
                            if (apiResponse.Fail)
                            {
                                throw new ViperException(ErrorCodes.TestFailure, $" Failed to write Password Register :0x{apiResponse.ResponseValue:X8} - {apiResponse.ResponseString}  ");
                            }
                        }
                        // Runs whether or not a write took place. With a default Password and a
                        // programmed device, the comparison fails and throws.
                        VerifyPasswordRegister();
                    }
                    break;
                case JobOperation.Verify:
                    if (!PasswordProtectionModeEnabled())
                    {
                        VerifyPasswordRegister();
                    }
                    break;
                case JobOperation.Read:
                    if (!PasswordProtectionModeEnabled())
                    {
                        var pass = ReadPasswordRegister();
                        if (pass.SequenceEqual(_defaultPassword))
                        {
                            Logger.Info($"Password is not written");
                        }
                        else
                            Logger.Info($"Password is written");

                        // Read copies the device password into the setting so it shows what
                        // the part holds.
                        Password = pass;
                    }
                    else
                    {
                        // In protection mode the register is not read, so Password keeps its
                        // configured value and is only reported as written.
                        Logger.Info($"Password is written");
                    }
                    break;
                default:
                    break;
            }

        }

        private void VerifyPasswordRegister()
        {
            byte[] pass = ReadPasswordRegister();
            // The whole byte array must match in order. The exception message shows only the
            // expected value, not what was read.
            if (!Password.SequenceEqual(pass))
            {
                throw new ViperException(ErrorCodes.TestFailure,
                                $"Verify Password Register - Bit:[64-0] - {_api.CreateStringFromBuffer("Expected:0x", Password)} ");
            }
        }

        private byte[] ReadPasswordRegister()
        {
            byte[] receive;
            var readReg = new SQspiCommandParameters("Read Password Register", _readPassRegCommand, 1, 0, 1, 0, 0, 0);
            if (_addressBytesInPassRegCommands)
            {
                readReg = new SQspiCommandParameters("Read Password Register", _readPassRegCommand, 1, 1, 1, 4, 0, 8);
            }
            // A failed read throws ReadFail, so callers never get a partial array.
            var apiResponse = _api.ReadDataFifo(readReg, 0, 1, 0x8, out receive);
            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.ReadFail,
                    $"Fail to Read Password Register - {apiResponse.ResponseString} - {apiResponse.ResponseValue:X8}");
            }
            // Reversing here undoes the byte order the device returns, which matches the order
            // used when writing.
            return receive.Reverse().ToArray();
        }

        /// <summary>
        /// True only when bit 2 (0x04) of the first lock byte is clear, or in other words
        /// when that byte OR 0xFB equals 0xFB. For example, 0xFB gives true and 0xFF gives false.
        /// </summary>
        private bool PasswordProtectionModeEnabled()
        {
            var readReg = new SQspiCommandParameters("Read Lock Register", _readLockRegCommand, 1, 0, 1, 0, 0, 0);
            // Only the first received byte is examined below. A failed read throws rather than
            // returning false.
            var apiResponse = _api.ReadDataFifo(readReg, 0, 1, 0x2, out byte[] receive);
            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.ReadFail,
                    $"Fail to Read Lock Register - {apiResponse.ResponseString} - {apiResponse.ResponseValue:X8}");
            }
            return (receive[0] | 0xfb) == 0xfb;
        }

        /// <summary>
        /// Returns true when an error was added and false when the settings are valid. On success
        /// the password is copied into the settings' Ref object, which must be an AlgoMx25X35F for
        /// the cast to succeed.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // 64-bit
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError((int)AlgoErrors.InvalidArgument,
                    $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
                return true;
            }
            ((AlgoMx25X35F)_parms.Ref).Password = Password;
            return false;
        }

        /// <summary>
        /// Adds no checks and always reports no error.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region IOperation Members

        /// <summary>
        /// These IOperation members do no work and always return null.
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

        #endregion IOperation
        #endregion AlgoInterface Implementation
    }
    #endregion
}
