/*
 * Runs the InstallCertificates program under Mono on certificates that openssl creates in a
 * temporary folder belonging to each test instance. Thumbprints are then read from the folder
 * bound over Mono's store path to show which stores each certificate reached. The constructor
 * makes a DER CA certificate and a client certificate bundled as PKCS#12. InstallCertificates
 * binds folder/store in a private mount namespace and runs the program there, and Dispose deletes
 * the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tests.InstallCertificates
{
    /// <summary>
    /// Mono keeps the LocalMachine stores under /usr/share/.mono, which no setting moves: the
    /// program runs in its own mount namespace with a temporary folder bound there, so this
    /// machine's store is never touched.
    /// </summary>
    public class InstallCertificatesTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance, so each test gets its own certificates and its own empty
        /// store.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public InstallCertificatesTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "store"));
            // Mono reads only the legacy PKCS#12 algorithms.
            Run("sh", "-c 'openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -outform DER -out ca.cer -subj /CN=CA -days 2"
                + " && openssl req -x509 -newkey rsa:2048 -nodes -keyout client.key -out client.pem -subj /CN=Client -days 2"
                + " && openssl pkcs12 -export -in client.pem -inkey client.key -out client.p12 -passout pass:CLIENT_PASSWORD_PLACEHOLDER"
                + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1' 2>/dev/null");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the program in the folder with HOME and XDG_CONFIG_HOME pointed there, so per-user
        /// files land inside it; a nonzero exit fails the test, otherwise standard output is
        /// returned.
        /// </summary>
        string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = folder;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = folder;
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        string InstallCertificates(string caCer, string clientP12)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallCertificates.exe");
            // unshare -m gives the shell its own mount namespace, so the bind of the relative
            // store folder exists only there. exec replaces the shell with mono and passes the exe
            // path, caCer and clientP12 as $0, $1 and $2.
            return Run("unshare", "-m sh -c 'mount --bind store /usr/share/.mono && exec mono \"$0\" \"$1\" \"$2\"' \"" + exe + "\" " + caCer + " " + clientP12);
        }

        string[] Thumbprints(string store)
        {
            string path = Path.Combine(folder, "store", "certs", store);
            // Reads certs/<store> in the bound folder; a store that was never created gives an
            // empty array, and sorting makes the result independent of file order.
            return Directory.Exists(path) ? Directory.GetFiles(path).Select(file => new X509Certificate2(file).Thumbprint).OrderBy(t => t).ToArray() : new string[0];
        }

        string Thumbprint(string file)
        {
            return new X509Certificate2(Path.Combine(folder, file)).Thumbprint;
        }

        [Fact]
        public void Puts_the_CA_into_Root_and_My_and_the_client_certificate_into_My()
        {
            Assert.Equal("", InstallCertificates("ca.cer", "client.p12"));

            // The Root store of the test's name is checked as Mono's Trust folder.
            Assert.Equal(new[] { Thumbprint("ca.cer") }, Thumbprints("Trust"));
            // Both sides are sorted, so the CA and client thumbprints compare regardless of order.
            Assert.Equal(new[] { Thumbprint("ca.cer"), Thumbprint("client.pem") }.OrderBy(t => t), Thumbprints("My"));
        }

        [Fact]
        public void Skips_a_missing_file_with_its_message()
        {
            string output = InstallCertificates("missing.cer", "client.p12");

            // A missing CA file yields exactly this line on standard output; the client
            // certificate is still imported into My.
            Assert.Equal("Unable to locate missing.cer, skipping certificate import." + Environment.NewLine, output);
            Assert.Empty(Thumbprints("Trust"));
            Assert.Equal(new[] { Thumbprint("client.pem") }, Thumbprints("My"));
        }
    }
}
