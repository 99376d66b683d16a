/*
 * Internal, serializable exception with no members of its own, which callers can tell apart from
 * other exceptions only by its type.
 */
using System;
using System.Runtime.Serialization;

namespace Noticeboard.BLL.V3.Features.Exceptions
{
    [Serializable]
    class ChannelCannotContainItemsException : Exception
    {
        public ChannelCannotContainItemsException()
        {
        }

        public ChannelCannotContainItemsException(string message) : base(message)
        {
        }

        public ChannelCannotContainItemsException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that [Serializable] relies on to rebuild the exception; the
        /// other three forward the empty, message and message-plus-inner forms to Exception.
        /// </summary>
        protected ChannelCannotContainItemsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
