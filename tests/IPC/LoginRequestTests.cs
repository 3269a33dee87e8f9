/*
 * Checks that the login request holds the password as Base64 of DPAPI-protected bytes, with the
 * UTF-8 user name as entropy and current-user scope. Unprotecting with the same name returns the
 * password, and unprotecting with a different name throws CryptographicException.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Catel.IoC;
using IPC.Messages.Account;
using WelleRo.Utilities;
using Xunit;

namespace Tests.IPC
{
    public class LoginRequestTests
    {
        [Fact]
        public void The_login_request_carries_the_password_protected_for_the_user()
        {
            ServiceLocator.Default.RegisterInstance<ICrypto>(new Crypto());
            var password = new SecureString();
            foreach (var c in "s3cret")
            {
                password.AppendChar(c);
            }

            var request = new LoginRequestIpcMessage("ann", password, protectionScope: DataProtectionScope.CurrentUser);

            var encoded = Convert.FromBase64String(request.EncodedPassword);
            Assert.Equal("s3cret", Encoding.UTF8.GetString(ProtectedData.Unprotect(encoded, Encoding.UTF8.GetBytes("ann"), DataProtectionScope.CurrentUser)));
            Assert.Throws<CryptographicException>(() => ProtectedData.Unprotect(encoded, Encoding.UTF8.GetBytes("bob"), DataProtectionScope.CurrentUser));
        }
    }
}
