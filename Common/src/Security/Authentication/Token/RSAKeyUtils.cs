using System.IO;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Common.Security.Authentication.Token
{
    /// <summary>
    /// Keeps the RSA key that signs the custom tokens in the file at RsaConfigPath, so tokens
    /// outlive a restart. The key is made and written there when the file is missing.
    /// </summary>
    public static class RSAKeyUtils
    {
        public static string RsaConfigPath { get; set; }

        public static RsaSecurityKey GetRSAKey()
        {
            RSA rsa = RSA.Create(2048);
            if (File.Exists(RsaConfigPath))
            {
                rsa.ImportFromPem(File.ReadAllText(RsaConfigPath));
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(RsaConfigPath)));
                File.WriteAllText(RsaConfigPath, rsa.ExportRSAPrivateKeyPem());
            }
            return new RsaSecurityKey(rsa);
        }
    }
}
