/*
 * Settings for issuing and validating JWTs: accepted audiences, issuers and IPs, the signing
 * secret, and a token lifetime that defaults to 30 minutes.
 */
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace Comunes.Seguridad.API.Models
{
    public class JWTSettings
    {
        public List<string> ValidAudiences { get; set; } = new List<string>();
        public List<string> ValidIssuers { get; set; } = new List<string>();
        public List<string> ValidIPs { get; set; } = new List<string>();
        public string SecretKey { get; set; } = string.Empty;
        public double ExpirationMinutes { get; set; } = 30;

        /// <summary>
        /// Each read builds a new key from the ASCII bytes of SecretKey, so any non-ASCII character
        /// becomes '?'.
        /// </summary>
        public SymmetricSecurityKey EncodedSecretKey { get => new SymmetricSecurityKey(Encoding.ASCII.GetBytes(SecretKey)); }
    }
}
