/*
 * Defines two device exceptions with no inner exception, both carrying the Ukrainian message that
 * the fiscal device gave no answer in the allotted time.
 */
using Resto.Front.Api.Exceptions;
using System;

namespace FiscalPlugin
{  
    public class NullByteReadException : DeviceException
    {
        public NullByteReadException() : base("Немає відповіді від фіскалу за відведений час", (Exception)null)
        {
        }
    }

    public class NoAnswerException : DeviceException
    {
        public NoAnswerException() : base("Немає відповіді від фіскалу за відведений час", (Exception)null)
        {
        }
    }
}
