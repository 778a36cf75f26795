using System;

namespace AlbeRo.LumenX.Utilities
{
    public static class GuardWrapper
    {
        /// <summary>
        /// Throws ArgumentNullException when the value is null.
        /// </summary>
        public static void IsNotNull(object value, string paramName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }
    }
}
