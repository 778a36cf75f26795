/*
 * Holds nine read-only counts, one pass count and eight per-category error counts, fixed once by
 * the constructor with no further logic.
 */
namespace AlbeRo.LumenX.Utilities.Parsers
{
    public class SocketStatistic
    {
        public long Pass { get; }
	    public long Continuity { get; }
	    public long BlankCheck { get; }
	    public long Program { get; }
	    public long Verify { get; }
	    public long IDCheck { get; }
	    public long Overcurrent { get; }
	    public long EraseErr { get; }
	    public long OtherErr { get; }

	    /// <summary>
	    /// Arguments map one to one, in order, onto the properties. No value is checked, so
	    /// negatives are kept as given.
	    /// </summary>
	    public SocketStatistic(
	    	long pass, long continuity, long blankCheck, long program, long verify,
	    	long idCheck, long overcurrent, long eraseErr, long otherErr)
	    {
		    Pass = pass;
		    Continuity = continuity;
		    BlankCheck = blankCheck;
		    Program = program;
		    Verify = verify;
		    IDCheck = idCheck;
		    Overcurrent = overcurrent;
		    EraseErr = eraseErr;
		    OtherErr = otherErr;
	    }
    }
}
