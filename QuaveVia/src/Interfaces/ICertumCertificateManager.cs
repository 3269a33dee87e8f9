/*
 * Declares a contract to check whether a named certificate is installed, and to download and
 * install it through an ITumblerManager.
 */
namespace QuaveVia.Interfaces
{
    using WelleRo.Networking.Tumbling;

    public interface ICertumCertificateManager
    {
        string CertificateName { get; set; }
        bool IsCertificateInstalled();
        void DownloadAndInstallCertificate(ITumblerManager tumblerManager);
    }
}
