// Stand-in for the programmer host's exception type (namespace ViperExceptions), which is not available here:
// the error a driver operation throws, with its code.
using AlgoFoundation;

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
            ErrorCode = code;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
