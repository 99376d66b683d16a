/*
 * Internal, serializable exception with no state of its own. Its four constructors only forward
 * the standard empty, message, message-plus-inner and serialization forms to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Noticeboard.BLL.V3.Features.Exceptions
{
    [Serializable]
    class InvalidContentTypeException : Exception
    {
        public InvalidContentTypeException()
        {
        }

        public InvalidContentTypeException(string message) : base(message)
        {
        }

        public InvalidContentTypeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected InvalidContentTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
