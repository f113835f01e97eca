// Stand-in for the identity server (stubs/OrgServer): RS256 JSON web tokens, signed with the org's
// key and checked against a device's enrolled keys.
using System;
using System.Security.Cryptography;
using System.Text;

namespace OrgServer
{
    internal static class Jwt
    {
        public static string Sign(RSA key, JwtHeader header, JwtClaims claims)
        {
            var signed = Encode(Encoding.UTF8.GetBytes(Json.Write(header))) + "." + Encode(Encoding.UTF8.GetBytes(Json.Write(claims)));
            var signature = key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return signed + "." + Encode(signature);
        }

        /// <summary>
        /// Reads a token's header without checking it: the key id says which key to check it with.
        /// </summary>
        public static JwtHeader ReadHeader(string token)
        {
            var parts = (token ?? string.Empty).Split('.');
            return parts.Length == 3 ? Json.Read<JwtHeader>(Encoding.UTF8.GetString(Decode(parts[0]))) : null;
        }

        /// <summary>
        /// The token's claims when it is an RS256 token signed by the key, else null.
        /// </summary>
        public static JwtClaims Verify(string token, Jwk key)
        {
            var parts = token.Split('.');
            if (parts.Length != 3 || key == null || ReadHeader(token).Algorithm != "RS256")
            {
                return null;
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Decode(key.Modulus), Exponent = Decode(key.Exponent) });
                var signed = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
                if (!rsa.VerifyData(signed, Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return null;
                }
            }

            return Json.Read<JwtClaims>(Encoding.UTF8.GetString(Decode(parts[1])));
        }

        public static Jwk PublicKey(RSA key, string keyId)
        {
            var parameters = key.ExportParameters(false);
            return new Jwk { Type = "RSA", Algorithm = "RS256", KeyId = keyId, Use = "sig", Modulus = Encode(parameters.Modulus), Exponent = Encode(parameters.Exponent) };
        }

        public static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '='));
        }
    }
}
