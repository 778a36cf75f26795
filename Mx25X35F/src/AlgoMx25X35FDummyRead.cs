/*
 * Issues one four-byte read with opcode 0x00 and every other numeric command parameter set to
 * zero, then discards both the data and the response. Because nothing is checked, this step never
 * throws on a bad transfer. It reports that it does not modify the device and that it runs
 * serially.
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
	public class AlgoMx25X35FDummyRead : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private IAlgoFpgaV04 _api;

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
			get { return "Dummy Read"; }
		}

		public bool ModifiesDevice
		{
			get { return false; }
		}

		public bool RunSerial
		{
			get { return true; }
		}

		public AlgoMx25X35FDummyRead(IAlgoFpgaV04 api)
		{
			_api = api;
		}

		public void Run()
		{
			var cmdParms = new SQspiCommandParameters("Dummy Read", 0x00U, 0, 0, 0, 0, 0, 0);
			// Both the discarded out value and the ignored return mean that nothing read here
			// reaches later steps.
			_api.ReadDataFifo(cmdParms, 0, 1, 4, out _);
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
