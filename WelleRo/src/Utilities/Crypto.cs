namespace WelleRo.Utilities
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Encodes passwords with the data protection API (Mono has its own implementation of it),
    /// keyed with the username as entropy, as Base64 text.
    /// </summary>
    public class Crypto : ICrypto
    {
        public string EncodePassword(SecureString password, string username, DataProtectionScope protectionScope)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                var plain = Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(pointer));
                var entropy = Encoding.UTF8.GetBytes(username ?? string.Empty);
                return Convert.ToBase64String(ProtectedData.Protect(plain, entropy, protectionScope));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
