using System;
using System.Security.Cryptography;
using System.Text;

namespace AppStream.Api.Auth.Saml.Pkce
{
    /// <summary>
    /// Builds PKCE code verifiers and challenges in base64url form.
    /// </summary>
    public static class PkceCodeGenerator
    {
        /*
        PKCE Spec: https://tools.ietf.org/html/rfc7636#section-3

        code_verifier = high-entropy cryptographic random STRING using the
        unreserved characters [A-Z] / [a-z] / [0-9] / "-" / "." / "_" / "~".
        with a minimum length of 43 characters and a maximum length of 128 characters.
        */
        public static string GenerateRandomCodeVerifier()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                // 32 bytes encode to 44 base64 characters with one '=' pad; trimmed, that leaves
                // 43, the minimum the spec allows.
                var bytes = new byte[32];
                rng.GetBytes(bytes);

                // Base64url: drop padding, then '+' becomes '-' and '/' becomes '_'.
                return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        public static string GenerateCodeChallenge(string codeVerifier, CodeChallengeMethod method)
        {
            // Any value other than plain or S256, such as a cast integer, throws
            // NotSupportedException.
            if(CodeChallengeMethod.plain.Equals(method))
            {
                return GeneratePlainCodeChallenge(codeVerifier);
            }
            else if(CodeChallengeMethod.S256.Equals(method))
            {
                return GenerateS256CodeChallenge(codeVerifier);
            }
            else
            {
                throw new NotSupportedException($"code challenge method {method} is not supported!");
            }
        }

        /* PKCE flow defines 2 code challenge methods, one is plain(code challenge is plain string)
        other is S256 (code challenge is the hash<SHA-256> of the code_verifier) */
        private static string GeneratePlainCodeChallenge(string codeVerifier)
        {
           return codeVerifier;
        }

        private static string GenerateS256CodeChallenge(string codeVerifier)
        {
            string codeChallenge = string.Empty;
            using (SHA256 sha256 = SHA256.Create())
            {
                // ASCII suffices because a verifier holds only unreserved characters; the 32-byte
                // digest also encodes to 43 characters.
                codeChallenge = Convert.ToBase64String(sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)))
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
            }
            return codeChallenge;
        }

        public enum CodeChallengeMethod
        {
            plain,        
            S256
        }
    }
}
