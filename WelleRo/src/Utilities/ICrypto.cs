namespace WelleRo.Utilities
{
    using System.Security;
    using System.Security.Cryptography;

    /// <summary>
    /// Encodes a password for another process of this machine, such as the service.
    /// </summary>
    public interface ICrypto
    {
        string EncodePassword(SecureString password, string username, DataProtectionScope protectionScope);
    }
}
