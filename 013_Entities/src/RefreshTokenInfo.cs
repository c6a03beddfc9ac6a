/*
 * Holds a single refresh token string, starting empty rather than null.
 */
using System;

namespace Entities
{
    public class RefreshTokenInfo
    {
        public RefreshTokenInfo()
        {
            refreshToken = String.Empty;
        }
        public string refreshToken { get; set; }
    }
}
