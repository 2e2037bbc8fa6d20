/*
 * An ApplicationException subtype for key errors, created either bare or with a message text.
 */
using System;

namespace Weltetia.Licensing.Validator
{
    public class InvalidKeyException : ApplicationException
    {
        public InvalidKeyException()
        {
        }

        public InvalidKeyException(string message)
            : base(message)
        {
        }
    }
}
