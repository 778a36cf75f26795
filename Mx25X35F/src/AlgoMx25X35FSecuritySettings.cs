using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using AlgoApi;
using AlgoFoundation;
using AlgoCaltatraMx25;
using AlbeRo.LumenX.Utilities;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Mx25X35F
{
	/// <summary>
	/// OTP Security Register Settings
	/// </summary>
	[Serializable]
	public class AlgoMx25X35FSecuritySettings : IRun
	{
		#region Fields

		/// <summary>
		/// Device access for every register command this step sends. Set once in the constructor.
		/// </summary>
		private IAlgoFpgaV04 _apiV04;

		private AlgoMx25AlgorithmSettings _parms;

		/// <summary>
		/// Expected security register bits, built up during Run. Bit 0x02 is set for
		/// LockDownSecuredOtp and 0x80 for WriteProtectionSelect. It is only ever ORed into and
		/// never reset, so a second Run on the same instance keeps the bits from the first one.
		/// </summary>
		private byte _securityReg;

		/// <summary>
		/// Count of SPB registers for the device size. It bounds the indexes accepted by Validate
		/// and the addresses returned by GetAddressFromRegionIndex.
		/// </summary>
		private long _numberOfSpbRegisters;
		

		#endregion

		#region Properties

		/// <summary>
		/// Allows the user to exclude a test from being run
		/// </summary>
		public bool Optional => true;

		/// <summary>
		/// Gets the plug-in name
		/// </summary>
		public string Name => "Security Settings";

		/// <summary>
		/// Determines if the plug-in modifies the device
		/// </summary>
		public bool ModifiesDevice => true;

		/// <summary>
		/// Determines if this operation must be run serially on multiple device, true to run serially, false if not.
		/// </summary>
		public bool RunSerial => false;

		/// <summary>
		/// Enable OTP Security Register Settings
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets value for setting Lock Down Secured OTP
		/// Once LDSO is set to 1, the Secured OTP data cannot be programmed or erased.
		/// </summary>
        [Configurable("Lock Down Secured Otp (0x02)", ConfigurationAccess.CompileTime, "See Notes for more info... ", ConfigurationPresentation.CheckBox)]
		public bool LockDownSecuredOtp { get; set; }

		/// <summary>
		/// Gets or sets WPSEL - Configurable
		/// </summary>
		[Configurable("Write Protection Select (0x80)", ConfigurationAccess.CompileTime, "Disables Block Protection and permanently selects Advanced Sector Protection.\n" +
																						"When WPSEL is Enabled, the Block Protection Mode bits (SRWD and bp[3-0]) no longer preform any function and become read only.\n" +
																						"The Block Protection Bits[3-0] (bits 5-2 of the Status Register) will be permanently set to a value of 1.\n" +
																						"The Status Register Write Protect Bit (bit 7 of the Status Register) will be permanently set to it's current value.\n" +
																						"See Notes for more info... ", ConfigurationPresentation.CheckBox)]
		public bool WriteProtectionSelect { get; set; }

		/// <summary>
		/// Region array for Solid Lock Bits
		/// </summary>
		[Configurable("Set Solid Protection Bit", ConfigurationAccess.RunTime, "Solid Protection Bit Array", ConfigurationPresentation.PatternArray)]
		public byte[] Regions { get; set; }

		/// <summary>
		/// Gets or sets the regions of the block lock array for solid lock bits
		/// indexed by <see cref="byte"/> strings separated by commas (,) and hypens
		/// to denote a range of blocks.
		/// </summary>
		[Configurable("Set Solid Protection Bits (SPB)", ConfigurationAccess.CompileTime, "Enter the indexes of the Solid Protection Bit registers to be set to 0xFF(Protected)\n" +
																						  "See Notes for more info...", ConfigurationPresentation.NotProvisioned)]
		[DependentConfigurable("Write Protection Select (0x80)", Condition.Equal, true)]
		public string SolidProtectionBits { get; set; }

		private SQspiCommandParameters _readSecurityRegisterCommand = new SQspiCommandParameters("Read Security Register", 0x2B, 1, 0, 1, 0, 0, 0);

		private SQspiCommandParameters _readSPB = new SQspiCommandParameters("Read Solid Protection Bits", 0xE2, 1, 1, 1, 4, 0, 0);

		#endregion

		#region Constructor

		/// <summary>
		/// OTP Security Register Settings constructor
		/// </summary>
		/// <param name="api"></param>
		/// <param name="parms"></param>
		public AlgoMx25X35FSecuritySettings(IAlgoFpgaV04 api,AlgoMx25AlgorithmSettings parms)
		{
			_apiV04 = api;
			_parms = parms;
			Enabled = true;
			// The count depends on PageSize * NumUserPages read at construction. If those settings
			// change later, the count is stale.
			_numberOfSpbRegisters = SpbRegistersCount(_parms.PageSize * _parms.NumUserPages);
		}

		#endregion

		#region Methods

		/// <inheritdoc/>
		public void Run()
		{
			switch (_parms.JobOperation)
			{
				case JobOperation.Program:
					if (LockDownSecuredOtp)
					{
						// Zero-byte command with no payload. The expected bit 0x02 is added to
						// _securityReg only after the write reports success.
						SQspiCommandParameters secRegWrite = new(@"Write Security Register", 0x2F, 1, 0, 0, 0, 0, 0, 5, 6, 0b1111_1111_1111_1111_1111_1111_1111_1110, 0x00U, 0xFFFFFFFF);

						var response = _apiV04.WriteCmdFifoData(secRegWrite, 0x000000, Array.Empty<byte>(), true);

						if (response.Fail)
						{
							// Failure
							throw new ViperException(ErrorCodes.SPIAlgo_RegisterWriteFailed, $" Failed to write Security Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
						}

						// This records the bit for the read-back check. It does not send anything.
						_securityReg |= 0x2;
					}
					
					if (WriteProtectionSelect)
					{
						SQspiCommandParameters wpsel = new(@"Write Protection Select Enable", 0x68, 1, 0, 0, 0, 0, 0, 5, 6, 0b1111_1111_1111_1111_1111_1111_1111_1110, 0x00U, 0xFFFFFFFF);

						var response = _apiV04.WriteCmdFifoData(wpsel, 0x000000, Array.Empty<byte>(), true);

						if (response.Fail)
						{
							// Failure
							throw new ViperException(ErrorCodes.SPIAlgo_RegisterWriteFailed, $" Write Protection Select Command Failed - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
						}

						_securityReg |= 0x80;
					}

					// The security register is checked before any SPB work. A register mismatch
					// therefore stops the job before sector protection bits are programmed.
					VerifySecurityRegister();

					if (WriteProtectionSelect)
					{
						// Regions is filled only by Validate. Validate must run with
						// WriteProtectionSelect set before this, or Regions is null here.
						ProgramSolidProtectionBits();
						VerifySolidProtectionBits();
					}

					break;
				case JobOperation.Verify:
					if (LockDownSecuredOtp)
					{
						// Verify builds the same expected value as Program but writes nothing. The
						// device must already hold these bits.
						_securityReg |= 0x2;
					}

					if (WriteProtectionSelect)
					{
						_securityReg |= 0x80;
					}

					VerifySecurityRegister();

					if (WriteProtectionSelect)
					{
						VerifySolidProtectionBits();
					}

					break;
				case JobOperation.Read:
					// Read Back Security Register
					var readResponse = _apiV04.ReadDataFifo(_readSecurityRegisterCommand, 0x0, 1, 1, out byte[] returnBuffer);
					if (readResponse.Fail)
					{
						// Failure
						throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, $"Fail to Read Security Register - {readResponse.ResponseString}");
					}
					Logger.Info($"Read - Security Register: {returnBuffer[0]:X2}");

					// SPB registers are dumped only when bit 0x80 (WPSEL) reads back as set.
					if ((returnBuffer[0] & 0x80) == 0x80)
					{
						ReadSectorProtection();
					}

					break;
			}
		}

		private void VerifySecurityRegister()
		{
			// Verify Security Register
			var readResponse = _apiV04.ReadDataFifo(_readSecurityRegisterCommand, 0x0, 1, 1, out byte[] returnBuffer);
			if (readResponse.Fail)
			{
				// Failure
				throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, $"Fail to Read Security Register - {readResponse.ResponseString}");
			}

			Logger.Info($"Security Register value from device: {returnBuffer[0]:X2}");

			// Only the bits in SecurityRegisterMask are compared. Device bits outside the mask
			// never cause a mismatch.
			if (_securityReg != (returnBuffer[0] & _parms.SecurityRegisterMask))
			{
				throw new ViperException(ErrorCodes.DeviceVerificationFailed, $"Verify Security Register - Bit:[7-0] - Expected:0x{_securityReg:X2} - Actual:0x{returnBuffer[0] & _parms.SecurityRegisterMask:X2} ");
			}
		}

		/// <summary>
		/// Verify solid protection bits
		/// </summary>
		private void VerifySolidProtectionBits()
		{
			// Every index is checked, including those left at 0 by Validate. Unselected regions
			// must therefore read back as 0x00.
			for (int i = 0; i < Regions.Length; i++)
			{
				long address = GetAddressFromRegionIndex(i);
				var readResponse = _apiV04.ReadDataFifo(_readSPB, (uint)address, 1, 1, out byte[] returnBuffer);
				if (readResponse.Fail)
				{
					// Failure
					throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, $"Fail to Read Solid Protection Bits - {readResponse.ResponseString}");
				}
				if (returnBuffer[0] != Regions[i])
				{
					// Failure
					throw new ViperException(ErrorCodes.DeviceVerificationFailed, $@"Verify Solid Protection Bits Error: SPB Region Index {i} - Address 0x{address:X4} - Expected:0x{Regions[i]:X2} - Actual:0x{returnBuffer[0]:X2} ");
				}
			}
		}

		/// <summary>
		/// Get the starting address for an SPB region from it's region index
		/// </summary>
		/// <param name="regionIndex"></param>
		/// <returns></returns>
		private long GetAddressFromRegionIndex(int regionIndex)
		{
			// The address layout is 16 4K sectors at the bottom, 64K blocks in the middle, then 4K
			// sectors at the top. Example with 62 registers (2 MiB): index 15 is 0xF000, index 16
			// is 0x10000, index 46 is 0x1F0000. The top sectors start at index count-15 = 47,
			// which gives 0x1F1000.
			if (regionIndex <= 15)
			{
				return regionIndex * 0x1000; // 4K sectors
			}
			else if (regionIndex <= _numberOfSpbRegisters - 16)
			{
				// Index 16 maps to block 1 (0x10000), because block 0 is covered by the 16 bottom
				// sectors.
				return (regionIndex - 15) * 0x10000; // 64K blocks
			}
			else
			{
				// The top-sector base is block (count-31) * 64K. Each index past count-16 adds one
				// 4K sector.
				return ((regionIndex - (_numberOfSpbRegisters - 16)) * 0x1000) + ((_numberOfSpbRegisters - 31) * 0x10000); // 4K sectors
			}
		}


		/// <summary>
		/// Read the sector protection bits
		/// </summary>
		private void ReadSectorProtection()
		{
			// Index 0 seeds the first run, so the loop starts at 1. Runs of equal values are
			// logged as one range.
			var readResponse = _apiV04.ReadDataFifo(_readSPB, (uint)GetAddressFromRegionIndex(0), 1, 1, out byte[] returnBuffer);
			if (readResponse.Fail)
			{
				// Failure
				throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, $"Fail to Read Solid Protection Bits - {readResponse.ResponseString}");
			}
			byte regionValue = returnBuffer[0];
			int rangeStart = 0;

			for (int i = 1; i < _numberOfSpbRegisters; i++)
			{
				readResponse = _apiV04.ReadDataFifo(_readSPB, (uint)GetAddressFromRegionIndex(i), 1, 1, out returnBuffer);
				if (readResponse.Fail)
				{
					// Failure
					throw new ViperException(ErrorCodes.SPIAlgo_RegisterReadFailed, $"Fail to Read Solid Protection Bits - {readResponse.ResponseString}");
				}

				// On the last index the open run is flushed. If the final value differs, it is
				// logged as a range of its own.
				if (i == _numberOfSpbRegisters - 1)
				{
					if (returnBuffer[0] == regionValue)
					{
						Logger.Info($"Solid Lock Bit Registers {rangeStart} - {i} == {FormatSpbValue(regionValue)}");
					}
					else
					{
						Logger.Info($"Solid Lock Bit Registers {rangeStart} - {i-1} == {FormatSpbValue(regionValue)}");
						Logger.Info($"Solid Lock Bit Registers {i} - {i} == {FormatSpbValue(returnBuffer[0])}");
					}
				}
				else if (returnBuffer[0] != regionValue)
				{
					Logger.Info($"Solid Lock Bit Registers {rangeStart} - {i-1} == {FormatSpbValue(regionValue)}");
					regionValue = returnBuffer[0];
					rangeStart = i;
				}
			}
		}

		private string FormatSpbValue(byte spbValue)
		{
			if (spbValue == 0xff)
			{
				return "0xFF - Protected";
			}
			else
			{
				return $"{spbValue:X2}";
			}
		}

		/// <summary>
		/// Only regions marked 0xFF are written. Zero entries are skipped, so this never clears a
		/// bit that is already set.
		/// </summary>
		private  void ProgramSolidProtectionBits()
		{
			// Program Solid Protection Bits
			for (int i = 0; i < Regions.Length; i++)
			{
				if (Regions[i] == 0xFF)
				{
					uint address = (uint)GetAddressFromRegionIndex(i);

					// One command per selected region, addressed at that region's start address.
					SQspiCommandParameters spbWrite = new(@"Set Solid Protection Bit", 0xE3, 1, 1, 0, 4, 0, 0, 0x05, 0x06, 0b1111_1100, 0x00U, 0xFF);

					var response = _apiV04.WriteCmdFifoData(spbWrite, address, Array.Empty<byte>(), true);

					if (response.Fail)
					{
						// Failure
						throw new ViperException(ErrorCodes.SPIAlgo_RegisterWriteFailed, $" Failed to write SPB Register At Address {address:X2}- Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
					}
				}
			}
		}

		/// <summary>
		/// Calculate the number of solid protection bit registers. One register for each
		/// 4K sector and 64K block, and 30 fixed number of 4k sectors and 64K blocks at the
		/// top and bottom of the device.
		/// </summary>
		/// <param name="sizeInBytes"></param>
		/// <returns></returns>
		public static long SpbRegistersCount(long sizeInBytes)
		{
			// Example: 0x200000 bytes gives 32 blocks + 30 = 62 registers.
			return (sizeInBytes / 0x10000) + 30;
		}

		/// <summary>
		/// To validate block lock bits definition
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			// Parsing runs only when WriteProtectionSelect is set. Otherwise Regions is left
			// untouched.
			if (WriteProtectionSelect)
			{
				// Remove all whitespace from string
				try
				{
					// This strips whitespace so that "1 - 3, 5" parses the same as "1-3,5". A null
					// string becomes empty.
					SolidProtectionBits = Regex.Replace(SolidProtectionBits, @"\s+", "");
				}
				catch (ArgumentNullException)
				{
					SolidProtectionBits = "";
				}

				// Regions is rebuilt from scratch on each Validate. An empty string leaves every
				// entry 0, so no region is protected.
				Regions = new byte[_numberOfSpbRegisters];

				// Analyze for erroneous formatting if string is not empty
				if (!SolidProtectionBits.Equals(string.Empty))
				{
					// Search pattern for erroneous characters
					Regex erroneousCharPattern = new Regex("[^0-9,-]");

					// If erroneous characters found, error
					if (erroneousCharPattern.IsMatch(SolidProtectionBits))
					{
						errors.Add(new DriverValidationError(200, $"Invalid Character \"{erroneousCharPattern.Match(SolidProtectionBits)}\" in SPB enabled Regions Definition: {SolidProtectionBits} "));
						return true;
					}
					else
					{
						// Search pattern for a message in the format #-# corresponding to SPB region range indexes
						Regex blockRangePattern = new Regex(@"^[0-9]+-[0-9]+$");

						// Search pattern for a single SPB region index number
						Regex singleBlockPattern = new Regex(@"^[0-9]+$");

						// Split the string by commas
						string[] commaSeparatedValues = SolidProtectionBits.Split(',');

						// The value of the last SPB region of the previous defined SPB region range, to ensure that ranges are defined in ascending
						// order and don't error on defining overlapping ranges
						int lastSpbRegionRange = 0;

						// Look for match in string to SPB region range pattern
						for (int i = 0; i < commaSeparatedValues.Length; i++)
						{

							// Each comma item is either "a-b" or a single "n". Empty items, such
							// as those from ",," or a trailing comma, fail both patterns.
							string address = commaSeparatedValues[i];

							if (blockRangePattern.IsMatch(address))
							{
								// Split the two addresses
								string[] hyphenatedValues = address.Split('-');

								// Get the first address in the range
								if (!int.TryParse(hyphenatedValues[0], out int lowerIndex))
								{
									// TryParse can fail on digit strings too long for int.
									errors.Add(new DriverValidationError(200, $"Error parsing lower SPB region range index. SPB range: {address}"));
									return true;
								}

								// Get the second address in the range
								if (!int.TryParse(hyphenatedValues[1], out int upperIndex))
								{
									errors.Add(new DriverValidationError(200, $"Error parsing upper SPB region range index. SPB range: {address}"));
									return true;
								}

								// Check that the address range is within bounds
								if (upperIndex >= _numberOfSpbRegisters)
								{
									errors.Add(new DriverValidationError(200, $"SPB region index cannot be higher than highest SPB region index. SPB range: {address} highest SPB region index {_numberOfSpbRegisters - 1}"));
									return true;
								}

								// Error if "from" SPB region is greater than the "to" SPB region, or if the "from" SPB region is not higher than the "to" SPB region
								// of the previously defined range
								if (lowerIndex > upperIndex)
								{
									errors.Add(new DriverValidationError(200, $"Lower SPB region index cannot be higher than upper SPB region index when defining a SPB region range. SPB region range: {address}"));
									return true;
								}
								// The first item is exempt, so index 0 can start the list. After
								// that, each start must be strictly above the previous end.
								// Example: "0-3,4" is accepted and "0-3,3" is rejected.
								if (lowerIndex <= lastSpbRegionRange && i != 0)
								{
									errors.Add(new DriverValidationError(200, $"SPB region ranges must be defined in ascending order and contain no duplicate or overlapping SPB region ranges. SPB range: {address}"));
									return true;
								}

								// Store the current upper SPB region range value
								lastSpbRegionRange = upperIndex;

								// Put the block: ("from" block address) --> from = (from,to)
								for (int j = lowerIndex; j <= upperIndex; j++)
								{
									Regions[j] = 0xFF;
								}
							}
							else if (singleBlockPattern.IsMatch(address))
							{
								// Get the single  SPB region index
								if (!int.TryParse(address, out int index))
								{
									errors.Add(new DriverValidationError(200, $"Error parsing SPB region index. SPB region index: {address}"));
									return true;
								}

								// Check that the address range is within bounds
								if (index >= _numberOfSpbRegisters)
								{
									errors.Add(new DriverValidationError(200, $"SPB region index cannot be higher than highest SPB region index. SPB region index: {address} highest SPB region index {_numberOfSpbRegisters - 1}"));
									return true;
								}

								// Check that SPB region indexes are defined in ascending order and that there are no overlapping or duplicate SPB region indexes
								if (index <= lastSpbRegionRange && i != 0)
								{
									errors.Add(new DriverValidationError(200, $"SPB region indexes must be defined in ascending order and contain no duplicate or overlapping SPB region ranges. SPB range: {address}"));
									return true;
								}

								// Store the upper SPB region range value
								lastSpbRegionRange = index;

								// Put the block: ("from" block address) --> from = (from)
								Regions[index] = 0xff;
							}

							// Otherwise, error on invalid range definition
							else
							{
								errors.Add(new DriverValidationError(200, $"Invalid SPB region range definition \"{address}\" in SPB region range Definition: {SolidProtectionBits} "));
								return true;
							}
						}
					}
				}

				// WPSEL requires the staged status value to have bits 5-2 (0x3C) all set.
				// StatusRegisterValue is written by the status register steps' Validate, so the
				// result depends on the order Validate is called.
				if ((_parms.StatusRegisterValue & 0x3C) != 0x3C)
				{
					errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{_parms.StatusRegisterValue:X2} - WPSEL has been Enabled, Block protection bits [3-0] must be set to 1"));
					return true;
				}
			}
			return false;
		}

		/// <inheritdoc/>
		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}

		/// <inheritdoc/>
		public byte[] GetData(byte[] dat)
		{
			return null;
		}

		/// <inheritdoc/>
		public byte[] PutData(byte[] dat)
		{
			return null;
		}

		/// <inheritdoc/>
		public string Get(string msg)
		{
			return null;
		}

		/// <inheritdoc/>
		public string Put(string cmd)
		{
			return null;
		}

		#endregion
		/// <inheritdoc/>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
	}
}
