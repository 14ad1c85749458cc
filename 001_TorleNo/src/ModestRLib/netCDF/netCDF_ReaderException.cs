/*
 * Exception subclass that passes its message straight to the base Exception.
 */
using System;

namespace ModestRLib.netCDF
{
    class netCDF_ReaderException : Exception
    {
        public netCDF_ReaderException(String message)
            : base(message)
        {

        }
    }
}
