/*
 * Erases the device in one of two ways, chosen by the settings' DoChipErase flag: a single
 * chip-erase command, or a series of 64K block erases. Each erase request is followed by
 * EndVerifyData. A failed response throws ERR_ERASE_FAILED and ends the erase early.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using ViperExceptions;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoDioBase;
using AlbeRo.Logger;

namespace Mx25X35F
{
	[Serializable]
	public class AlgoMx25X35FErase : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private AlgoFpgaApiv04 _apiV04;
		private AlgoCaltatraMx25.AlgoMx25AlgorithmSettings _parms;

		private bool _enabled = true;

		public bool Optional
		{
			get { return false; }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		public string Name
		{
			get { return "Erase"; }
		}

		public bool ModifiesDevice
		{
			get { return true; }
		}

		public bool RunSerial
		{
			get { return false; }
		}

		public AlgoMx25X35FErase(AlgoFpgaApiv04 apiV04, AlgoCaltatraMx25.AlgoMx25AlgorithmSettings parms)
		{
			_apiV04 = apiV04;
			_parms = parms;
		}

		public void Run()
		{
			if (_parms.DoChipErase)
			{
				var cmdParameters = new SQspiCommandParameters("Chip Erase Command", 0xC7, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE);
				_apiV04.EraseDevice(cmdParameters, 0x01, 0x00010000, 0, 0x00010000, 500000);

				var resp = _apiV04.EndVerifyData(500000);
				if (resp.Fail)
				{
					throw new ViperException(ErrorCodes.ERR_ERASE_FAILED, $" {resp.ResponseString} at address 0x{0:X} ");
				}
			}
			else //Block Erase 64K at a time due to block erase time especially for 64 MB device
			{
				var cmdParameters = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE);
				// Above 0x10000 user pages, the step switches to the command named for 4-byte
				// block erase, opcode 0xDC. Its parameters differ from the 0xD8 ones only by a 4
				// in place of the 3.
				if(_parms.NumUserPages > 0x10000)
				{
					cmdParameters = new SQspiCommandParameters("4 Byte Block Erase Command - 64K", 0xDC, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFE);
				}
				uint noOfBlocksPerErase = 16;
				// The bound NumUserPages / 0x100 counts 64K blocks, and each pass requests 16 of
				// them. For example, NumUserPages 0x20000 gives a bound of 0x200, which means 32
				// passes and a last start address of 0x1F00000. Fewer than 0x100 user pages gives
				// a bound of 0, and nothing is erased.
				for(uint block = 0; block < _parms.NumUserPages / 0x100; block += noOfBlocksPerErase)
				{
					// block counts 64K blocks, so block 16 starts at flash address 0x100000.
					uint flashAddress = block * 0x00010000;
					_apiV04.EraseDevice(cmdParameters, noOfBlocksPerErase, 0x00010000, flashAddress, 0x00010000, 8000);

					// The check runs after each 16-block request, so a failure reports the start
					// address of that request.
					var resp = _apiV04.EndVerifyData(20000);
					if (resp.Fail)
					{
						throw new ViperException(ErrorCodes.ERR_ERASE_FAILED, $" {resp.ResponseString} at address 0x{flashAddress:X} ");
					}
				}
			}
		}

		public bool Validate(Collection<DriverValidationError> errors)
		{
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
