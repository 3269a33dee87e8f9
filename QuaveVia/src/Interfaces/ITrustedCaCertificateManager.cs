/*
 * Declares checking whether the named certificate is installed and installing it, with the
 * download going through the supplied ITumblerManager.
 */
using WelleRo.Networking.Tumbling;
using WelleRo.Utilities;
using CybeDex.Interfaces;
using System.Security.Cryptography.X509Certificates;

namespace QuaveVia.Interfaces
{
    public interface ITrustedCaCertificateManager
    {
        string CertificateName { get; set; }
        bool IsCertificateInstalled();
        void DownloadAndInstallCertificate(ITumblerManager tumblerManager);
    }
}
