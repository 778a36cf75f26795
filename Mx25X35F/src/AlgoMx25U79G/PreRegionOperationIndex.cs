namespace Mx25X35F.AlgoMx25U79G
{
	/// <summary>
	/// Indexes of the AlgoMx25U79G pre-region operations, in the order Init adds them.
	/// </summary>
	public enum PreRegionOperationIndex
	{
		DummyRead = 0,
		DeviceIdCheck = 1,
		FourByteAddress = 2,
		CheckOtpProtection = 3,
		ClearSpb = 4,
		ClearStatusConfig = 5,
	}
}
