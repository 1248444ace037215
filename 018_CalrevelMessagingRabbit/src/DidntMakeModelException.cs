/*
 * Exception for a failed model creation, built from a message or by wrapping another exception.
 */
namespace Calrevel.Messaging.Rabbit
{
    using System;

    public class DidntMakeModelException : Exception
    {
        public DidntMakeModelException(string error)
            : base(error)
        {
        }

        /// <summary>
        /// The wrapped exception supplies the message and becomes InnerException, so ex must not be
        /// null.
        /// </summary>
        public DidntMakeModelException(Exception ex)
            : base(ex.Message, ex)
        {
        }
    }
}
