using System;

namespace Briretro.BLL.Managers
{
    // Azure AD no longer accepts the token a call was made with.
    public class TokenExpiredException : Exception
    {
        /// <summary>
        /// Keeps the original failure as the inner exception.
        /// </summary>
        public TokenExpiredException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
