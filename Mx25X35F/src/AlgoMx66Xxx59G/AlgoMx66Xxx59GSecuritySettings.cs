/*
 * Checks and sets a flash device's lock register and its per-block Solid Protection Bits (SPBs)
 * through the FPGA SPI API. Validate turns the SolidProtectionBits text into the Regions mask,
 * which has one byte per SPB register: 0xFF means lock and 0x00 means leave. For a Program job,
 * Run reads the lock register and checks the mask against the device. It programs the requested
 * locks when any are still unset, then re-reads and compares every SPB, writes the selected lock
 * register mode and reads it back. A Verify job only re-reads and compares. Regions and
 * _deviceRegions have the length _numberOfSpbRegisters, which the constructor fixes, and
 * SpbBlockAddress maps an index to the address each SPB command uses.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoCaltatraMx25;
using ViperExceptions;

namespace Mx25X35F.AlgoMx66Xxx59G
{
	[Serializable]
	public class AlgoMx66Xxx59GSecuritySettings : IRun
	{
		private readonly AlgoFpgaApiv04 _api;
		private readonly AlgoMx25AlgorithmSettings _parms;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		/// <summary>
		/// Fixed in the constructor. It gives the length of both Regions and _deviceRegions and
		/// bounds every SPB loop and index check.
		/// </summary>
		private long _numberOfSpbRegisters;

		private ProtectionMode _deviceMode;

		/// <summary>
		/// The SPBs as last read from the device, normalised to 0xFF or 0x00 per index. Run
		/// allocates it again on each call, so GetProtectedBlocks can only be used after Run has
		/// started.
		/// </summary>
		private byte[] _deviceRegions { get; set; }

		public enum ProtectionMode
		{
			[Description("0xF7: Solid Protection Bits Unlocked (Default)")]
			SolidProtectionMode = 0xF7,
			[Description("0xB7: Lock Down Solid Protection Bits")]
			SolidProtectionLocked = 0xB7,
			[Description("0xB3: Password Protection Mode")]
			PasswordProtectionMode = 0xB3,
		}

		public bool Optional => true;

		public string Name => "Security Settings";

		public bool ModifiesDevice => true;

		public bool RunSerial => false;

		public bool Enabled { get; set; }

		[Configurable("Set Solid Protection Bit", ConfigurationAccess.Admin, "Solid Protection Bit Array", "", ConfigurationPresentation.NoDisplay)]
		public byte[] Regions { get; set; }

		[Configurable("Set Solid Protection Bits (SPB)", ConfigurationAccess.RunTime,
			Description = "Enter the indexes of the Solid Protection Bit registers to be set to 0xFF(Protected)\n" +
								"See Notes for more info...",
			Presentation = ConfigurationPresentation.TextBox)]
		public string SolidProtectionBits { get; set; }

		[Configurable("Lock Register Selection (OTP)", ConfigurationAccess.RunTime,
			Description = "See Note for more info...",
			Presentation = ConfigurationPresentation.TextBox)]
		public ProtectionMode ProtectionModeSelection { get; set; }

		public AlgoMx66Xxx59GSecuritySettings(AlgoFpgaApiv04 api, AlgoMx25AlgorithmSettings parms)
		{
			// Save configurations
			_api = api;
			_parms = parms;
			// Enable by default
			Enabled = true;

			// Example: PageSize 256 and NumUserPages 262144 give 67108864 bytes, which yields 1024
			// + 30 = 1054 SPB registers.
			_numberOfSpbRegisters = SpbRegistersCount(_parms.PageSize * _parms.NumUserPages);

			ProtectionModeSelection = ProtectionMode.SolidProtectionMode;
		}

        /// <summary>
        /// Relies on Validate having run first. Validate makes SolidProtectionBits non-null and
        /// sizes Regions, and VerifySpb indexes Regions even when no SPBs were requested.
        /// </summary>
        public void Run()
		{
			_deviceRegions = new byte[_numberOfSpbRegisters];

			SQspiCommandParameters commandParameters = new SQspiCommandParameters("Read Lock Register", 0x2D, 1, 1, 1, 0, 0, 0);
			byte[] buffer;
			spiApiResponse apiResponse = _api.ReadDataFifo(commandParameters, 0, 1, 1, out buffer);
			if (apiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.AlgoVerificationFailed, "Read Lock Register Error - !!! - Value: " + apiResponse.ResponseString);
			}

			// Any lock register value not listed here stops the run. 0xF3 and 0xB3 both count as
			// password mode.
			switch (buffer[0])
			{
				case 0xF7:
					_deviceMode = ProtectionMode.SolidProtectionMode;
					break;
				case 0xB7:
					_deviceMode = ProtectionMode.SolidProtectionLocked;
					break;
				case 0xF3:
					_deviceMode = ProtectionMode.PasswordProtectionMode;
					break;
				case 0xB3:
					_deviceMode = ProtectionMode.PasswordProtectionMode;
					break;
				default:
					throw new ViperException(ErrorCodes.AlgoAlreadyInitialized, $"Read Lock Register Error - Invalid lock register value - Value: 0x{buffer[0]:X2}");
			}

			switch (_parms.JobOperation)
			{
				case JobOperation.Program:
					{
						// Only a device still in the default mode, or already in the selected
						// mode, may be programmed. For example, a device reading 0xB7 with
						// password mode selected is rejected.
						if (_deviceMode != ProtectionMode.SolidProtectionMode && _deviceMode != ProtectionModeSelection)
						{
							throw new ViperException(ErrorCodes.AlgoAlreadyInitialized, $"Program Lock Register Error - Lock Register has already been programmed - Value: 0x{buffer[0]:X2}");
						}
						if (!SolidProtectionBits.Equals(string.Empty))
						{
							GetProtectedBlocks();
							bool spbToLock = false;
							// Scans the whole mask before writing anything. A requested unlock of
							// a locked SPB aborts the run, and spbToLock records whether at least
							// one requested lock is not yet set on the device.
							for (int i = 0; i < _numberOfSpbRegisters; i++)
							{
								//If the value of the SPB on the device is 0xFF(Protected) and the read mask is 0x00 (Should be Unprotected), we cannot unlock a locked SPB.
								if (_deviceRegions[i] == 0xFF && Regions[i] == 0x00)
								{
									throw new ViperException(ErrorCodes.AlgoAlreadyInitialized, $"Program SPB Error - Unable to unlock an SPB once it has been locked - SPB Expected to be locked: {i}");
								}
								if (_deviceRegions[i] == 0x00 && Regions[i] == 0xFF)
								{
									spbToLock = true;
								}
							}
							if (_deviceMode == ProtectionMode.SolidProtectionLocked & spbToLock)
							{
								throw new ViperException(ErrorCodes.AlgoAlreadyInitialized, "Program SPB Error - SPBs Protected and cannot be changed - Value: " + apiResponse.ResponseString);
							}

							// In password mode the read byte must have bit 0x40 set. For example,
							// 0xF3 passes, while 0xB3 lacks 0x40 and throws.
							if (_deviceMode == ProtectionMode.PasswordProtectionMode && (buffer[0] & 0x40) != 0x40)
							{
								throw new ViperException(ErrorCodes.AlgoAlreadyInitialized, $"Program SPB Error - Unable to change SPBs as Password Unlock failed - Lock Register: 0x{buffer[0]:X2}");
							}

							//Program SPB only if there is a change in the mask.
							if (spbToLock)
							{
								// Once any lock is missing, this sends the program command for
								// every 0xFF entry, including ones the device already reports as
								// locked.
								for (int i = 0; i < _numberOfSpbRegisters; i++)
								{
									//Only program if there is 0xFF in the read mask.
									if (Regions[i] == 0xFF)
									{
										uint address = SpbBlockAddress(i);
										commandParameters = new SQspiCommandParameters("SPB Program", 0xE3, 1, 1, 1, 4, 0, 0, 5, 6, 0xFE, 0, 0xFF);
										apiResponse = _api.WriteCmdFifoData(commandParameters, address, new byte[0], true, true);
										if (apiResponse.Fail)
										{
											throw new ViperException(ErrorCodes.AlgoProgrammingFailed, "Program SPB Error - !!! - Value: " + apiResponse.ResponseString);
										}
									}
								}
							}
						}

						// Get current SPBs state (Post Programming)
						GetProtectedBlocks();
						VerifySpb();

						// The lock register is written only after the SPBs are programmed and
						// verified.
						ProgramLockRegister(buffer[0]);

						VerifyLockRegister();
						break;
					}
				case JobOperation.Verify:
					{
						GetProtectedBlocks();
						VerifySpb();

						VerifyLockRegister();
						break;
					}
			}
		}

		/// <summary>
		/// Selecting the default mode returns without writing anything. Otherwise this writes the
		/// selected mode byte followed by 0xFF.
		/// </summary>
		public void ProgramLockRegister(byte lockRegisterValue)
		{
			byte desiredLockRegister = (byte)ProtectionMode.SolidProtectionMode;
			if (ProtectionModeSelection == ProtectionMode.PasswordProtectionMode)
			{
				desiredLockRegister = (byte)ProtectionMode.PasswordProtectionMode;
			}
			else if (ProtectionModeSelection == ProtectionMode.SolidProtectionLocked)
			{
				desiredLockRegister = (byte)ProtectionMode.SolidProtectionLocked;
			}
			else
			{
				return;
			}

			SQspiCommandParameters commandParameters = new SQspiCommandParameters("Write Lock Register", 0x2C, 1, 1, 1, 0, 0, 0, 5, 6, 0xFE, 0, 0xFF);
			spiApiResponse apiResponse = _api.WriteCmdFifoData(commandParameters, 0, new byte[] { desiredLockRegister, 0xFF }, true, true);
			if (apiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.AlgoProgrammingFailed,
					"Write Lock Register Error - Unable to set device to Password Protection Mode - Value: " + apiResponse.ResponseString);
			}
		}

		public void VerifyLockRegister()
		{
			SQspiCommandParameters commandParameters = new SQspiCommandParameters("Read Lock Register", 0x2D, 1, 1, 1, 0, 0, 0);
			byte[] buffer;
			spiApiResponse apiResponse = _api.ReadDataFifo(commandParameters, 0, 1, 1, out buffer);
			if (apiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.AlgoVerificationFailed,
					"Verify Lock Register Error - Unable to read Lock Register - Value: " + apiResponse.ResponseString);
			}

			//XXXX => The Lower 4 Bits are dependent on the device configuration (Can only be changed in the factory) and can be either 0x3 or 0xF.
			if (buffer[0] != (byte)ProtectionModeSelection && ((buffer[0] & 0x0F) != 0x03))
			{
				throw new ViperException(ErrorCodes.AlgoVerificationMismatch,
					$"Verify Lock Register Error - Values do not match - Expected: 0x{(byte)ProtectionModeSelection:X2}, Actual: 0x{buffer[0]:X2}");
			}
			// The low nibble must match the selection's low nibble. Example: with 0xB3 selected, a
			// read of 0xF3 passes both checks. With 0xF7 selected, a read of 0xF3 skips the first
			// check but fails here, because 3 differs from 7.
			if ((buffer[0] & 0x0F) != ((byte)ProtectionModeSelection & 0x0F))
			{
				throw new ViperException(ErrorCodes.AlgoVerificationMismatch,
					$"Verify Lock Register Error - Values do not match - Expected: 0x{(byte)ProtectionModeSelection:X2}, Actual: 0x{buffer[0]:X2}");
			}

			Logger.Info($"Lock Register: 0x{buffer[0]:X2}");
		}

		/// <summary>
		/// Example: 67108864 bytes / 65536 = 1024, plus 30, gives 1054.
		/// </summary>
		public long SpbRegistersCount(long sizeInBytes)
		{ 
			return (sizeInBytes / 65536) + 30;
		}

		/// <summary>
		/// Sums a step for each block below blockNumber. The first 16 and last 16 indexes step 4096
		/// and the rest step 65536. With 1054 registers, block 16 is at 65536, block 1038 is at
		/// 1023 × 65536 = 67043328 and block 1053 is at 67104768. Each call recomputes the sum from
		/// zero.
		/// </summary>
		public uint SpbBlockAddress(long blockNumber)
        {
			uint address = 0;

            for (long i = 0; i < blockNumber; i++)
			{
				if (i < 16)
				{
					address += 4096;
				}
				else if (i < _numberOfSpbRegisters - 16)
				{
					address += 65536;
				}
				else
				{
					address += 4096;
				}
			}

			return address;
		}

        public void GetProtectedBlocks()
        {
			SQspiCommandParameters commandParameters = new SQspiCommandParameters("Read SPB Status", 0xE2, 1, 1, 1, 4, 0, 0);
			uint registerAddress = 0;
			spiApiResponse apiResponse = _api.ReadDataFifo(commandParameters, registerAddress, 1, 1, out var buffer);
			// Any status byte other than 0xFF is stored as 0x00, so the comparisons against
			// Regions only ever see these two values.
			for (int i = 0; i < _numberOfSpbRegisters; i++)
			{
				registerAddress = SpbBlockAddress(i);
				apiResponse = _api.ReadDataFifo(commandParameters, registerAddress, 1, 1, out buffer);
				if (apiResponse.Fail)
				{
					throw new ViperException(ErrorCodes.AlgoVerificationFailed,
						"Read SPB Status Error - !!! - Value: " + apiResponse.ResponseString);
				}

				if (buffer[0] == 0xFF)
				{
					_deviceRegions[i] = 0xFF;
				}
				else
				{
					_deviceRegions[i] = 0x00;
				}
			}
		}

		public void VerifySpb()
        {
			for(int i = 0; i < _numberOfSpbRegisters; i++)
            {
				// Requires an exact match at every index, so an unrequested SPB found locked also
				// fails verification.
				if(_deviceRegions[i] != Regions[i])
                {
					throw new ViperException(ErrorCodes.AlgoAlreadyInitialized,
						$"Verify SPB Error - SPB has an unexpected value - Expected: 0x{Regions[i]:X2}, Actual: 0x{_deviceRegions[i]:X2}, at block {i}");
				}
            }

			ReadSpb();
		}

		/// <summary>
		/// Logs runs of equal SPB values. For example, [0xFF, 0xFF, 0x00] logs "0 - 1 == 0xFF" and
		/// then "2 - 2 == 0x00".
		/// </summary>
		public void ReadSpb()
		{
			bool bFirst = false;
			int first = 0, last = 0, i = 0;
			byte val = 0;

			do
			{
				if (!bFirst)
				{
					first = i;
					last = i;
					val = _deviceRegions[i];
					bFirst = true;
				}

				// On a change, i is not advanced, so the next pass starts a new run at this same
				// index.
				if (_deviceRegions[i] != val)
				{
					bFirst = false;
					Logger.Info($"Solid Lock Bit Registers {first} - {last} == 0x{val:X2}");
				}
				else
				{
					last = i;
					i++;
				}

			} while (i < _numberOfSpbRegisters);

			// The last run is never closed inside the loop, so it is logged here.
			Logger.Info($"Solid Lock Bit Registers {first} - {last} == 0x{val:X2}");
		}

        public bool Validate(Collection<DriverValidationError> errors)
        {
			try
			{
				// Strips all whitespace. A null input becomes the empty string, which Run and the
				// check below rely on.
				SolidProtectionBits = Regex.Replace(SolidProtectionBits, @"\s+", "");
			}
			catch (ArgumentNullException)
			{
				SolidProtectionBits = "";
			}

            // Rebuilt on every call, so earlier marks are cleared. On an error return, the entries
            // marked so far stay set.
            Regions = new byte[_numberOfSpbRegisters];

			// Each comma-separated entry is a single index or an "a-b" range. For example, "0-3,7"
			// sets Regions[0..3] and Regions[7] to 0xFF. The method returns true after adding the
			// first error, and false when the whole text is accepted.
			if (!SolidProtectionBits.Equals(string.Empty))
            {
				var invalidChars = new Regex("[^0-9,-]");

                if (invalidChars.IsMatch(SolidProtectionBits))
                {
					errors.Add(new DriverValidationError(200,
						$@"Invalid Character ""{invalidChars.Match(SolidProtectionBits)}"" in SPB enabled Regions Definition: {SolidProtectionBits} "));
					return true;
                }

				//RegEx to match a range of SPBs
				Regex regions = new Regex(@"^[0-9]+-[0-9]+$");
				//RegEx to match an individual SPB
				Regex region = new Regex(@"^[0-9]+$");

				var splitSPBValues = SolidProtectionBits.Split(',');

				int previousUpperBoundary = 0; // Used only for ascending order validation check

				for (int i = 0; i < splitSPBValues.Length; i++)
				{
					var regionSPBValue = splitSPBValues[i];

					// matches SPB ranges
					if (regions.IsMatch(regionSPBValue))
					{
						var splitRegionValues = regionSPBValue.Split('-');

						if (!int.TryParse(splitRegionValues[0], out var lowerRegion))
						{
							errors.Add(new DriverValidationError(200,
								$"Error parsing lower SPB region range index. SPB range: {regionSPBValue}"));
							return true;
						}

						if (!int.TryParse(splitRegionValues[1], out var upperRegion))
						{
							errors.Add(new DriverValidationError(200,
								$"Error parsing upper SPB region range index. SPB range: {regionSPBValue}"));
							return true;
						}

						if (upperRegion >= _numberOfSpbRegisters)
						{
							errors.Add(new DriverValidationError(200,
								$"SPB region index cannot be higher than highest SPB region index. SPB range: {regionSPBValue} highest SPB region index {_numberOfSpbRegisters - 1}"));
							return true;
						}

						if (lowerRegion > upperRegion)
						{
							errors.Add(new DriverValidationError(200,
								$"Lower SPB region index cannot be higher than upper SPB region index when defining a SPB region range. SPB region range: {regionSPBValue}"));
							return true;
						}

						// Every entry after the first must start above the previous entry's upper
						// index. This rejects "3,3" and "0-5,4-8", while "0" as the first entry is
						// allowed.
						if (lowerRegion <= previousUpperBoundary && i != 0)
						{
							errors.Add(new DriverValidationError(200,
								$"SPB region ranges must be defined in ascending order and contain no duplicate or overlapping SPB region ranges. SPB range: {regionSPBValue}"));
							return true;
						}

						previousUpperBoundary = upperRegion;

						for (int j = lowerRegion; j <= upperRegion; j++)
						{
							Regions[j] = 0xFF;
						}
					}
					// matches individual SPB 
					else if (region.IsMatch(regionSPBValue))
					{
						if (!int.TryParse(regionSPBValue, out var specifiedRegion))
						{
							errors.Add(new DriverValidationError(200,
								$"Error parsing SPB region index. SPB region index: {regionSPBValue}"));
							return true;
						}

						if (specifiedRegion >= _numberOfSpbRegisters)
						{
							errors.Add(new DriverValidationError(200,
								$"SPB region index cannot be higher than highest SPB region index. SPB region index: {regionSPBValue} highest SPB region index {_numberOfSpbRegisters - 1}"));
							return true;
						}

						if (specifiedRegion <= previousUpperBoundary && i != 0)
						{
							errors.Add(new DriverValidationError(200,
								$"SPB region indexes must be defined in ascending order and contain no duplicate or overlapping SPB region ranges. SPB range: {regionSPBValue}"));
							return true;
						}

						previousUpperBoundary = specifiedRegion;

						Regions[specifiedRegion] = 0xFF;
					}
					else
					{
						errors.Add(new DriverValidationError(200,
							$@"Invalid SPB region range definition ""{regionSPBValue}"" in SPB region range Definition: {SolidProtectionBits} "));
						return true;
					}
				}
			}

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
	}
}
