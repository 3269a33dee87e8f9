/*
 * Downloads a zipped CA certificate, extracts it and adds it to the local machine's certificate
 * stores, and also reports whether that certificate is already trusted. The download runs in the
 * background through the given tumbler manager, and a continuation then hands the zip's path to
 * InstallCertificate. That method checks the extracted certificate's name against CertificateName
 * before writing it to the Root and My stores. Progress and failures are only logged, so callers
 * learn the result by calling IsCertificateInstalled again later.
 */
namespace QuaveVia.Classes
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using Catel.IoC;
    using WelleRo.TeltaLix;
    using WelleRo.Networking;
    using WelleRo.Networking.Tumbling;
    using WelleRo.Utilities;
    using Interfaces;
    using Log;
    using TeltaLix.Interfaces.Mothership;

    public class CertumCertificateManager : ICertumCertificateManager
    {
        private readonly string _certificateFileName = "velnelor-ikev2-cacert.cer";
        private readonly string _certZipName = "velnelor-ikev2-cacerts.zip";
        /// <summary>
        /// Resolved from the default service locator on every access rather than cached.
        /// </summary>
        private static ILogger Logger
        {
            get { return ServiceLocator.Default.ResolveType<ILogger>(); }
        }

        /// <summary>
        /// Used both to look up the installed certificate and to vet the extracted one, so changing
        /// it changes both checks.
        /// </summary>
        public string CertificateName { get; set; } = "Certum Trusted Network CA";

        public bool IsCertificateInstalled()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // With validOnly set to true, a certificate that matches the subject name but fails
            // validation is not counted.
            var collection = store.Certificates.Find(X509FindType.FindBySubjectName, CertificateName, true);

            return collection != null && collection.Count > 0;
        }

        public void DownloadAndInstallCertificate(ITumblerManager tumblerManager)
        {
            var service = this.GetServiceLocator().ResolveType<IInformation>();
            var applicationDir = Path.GetDirectoryName(service.ApplicationPath);
            var certDownloadPath = Path.Combine(applicationDir, "Config\\");
            var certZipPath = Path.Combine(certDownloadPath, _certZipName);
            var certDownloadUri = new Uri("https://downloads.vpnvendor.example/downloads/velnelor/certificates/" + _certZipName);

            // Removing a leftover zip first means the existence check in InstallCertificate can
            // only see a file produced by this download.
            if (File.Exists(certZipPath))
            {
                File.Delete(certZipPath);
            }

            // Not awaited, so this method returns before the download or install has run.
            Task.Run(async () =>
            {
                Logger.Log(AlertLevels.Info, $"Downloading {_certZipName} from {certDownloadUri}");
                using (var webClient = this.Resolve<IWebClient>())
                {
                    try
                    {
                        // The continuation runs whether the download succeeded or failed;
                        // InstallCertificate then decides by whether the zip file exists.
                        await
                            Task.Run(async () => await tumblerManager.TryRequestAsync(certDownloadUri,
                                async tumbledUri => await webClient.DownloadFileTaskAsync(tumbledUri, certZipPath, null, null)))
                                .ContinueWith(t => InstallCertificate(certZipPath, certDownloadPath));
                    }
                    catch (AggregateException aggEx)
                    {
                        // Only WebException inner exceptions are logged here, with their status;
                        // other inner exceptions of the aggregate are not written out.
                        foreach (var webEx in aggEx.InnerExceptions.Where(e => (e as WebException) != null).Select(e => e as WebException).Where(w => w != null))
                        {
                            Logger.Log(AlertLevels.Warning, $"Certificate zip download failed for {certDownloadUri} ({webEx.Status}): {webEx.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(AlertLevels.Error, $"Error occurred while trying to download {_certZipName} from {certDownloadUri}: {ex}");
                    }
                }
            });
        }

        private void InstallCertificate(string certZipPath, string certDirPath)
        {
            var zipFile = new FileInfo(certZipPath);
            if (zipFile.Exists)
            {
                try
                {
                    var certFilename = Path.Combine(certDirPath, _certificateFileName);
                    // An existing certificate file is deleted first because ExtractToDirectory
                    // throws when an entry would overwrite an existing file.
                    if (File.Exists(certFilename))
                    {
                        File.Delete(certFilename);
                    }

                    ZipFile.ExtractToDirectory(certZipPath, certDirPath);
                    var certFile = new FileInfo(certFilename);
                    if (certFile.Exists)
                    {
                        // The zip is removed only when the expected certificate file came out of
                        // it; otherwise it stays in the Config folder.
                        File.Delete(certZipPath);
                        Logger.Log(AlertLevels.Info,
                            $"Certificate file extracting from zip to {certFilename} was successful.");
                        try
                        {
                            var cert = new X509Certificate2(certFilename);
                            // SimpleName is compared exactly and case-sensitively, so a file whose
                            // name differs even in case is rejected before any store is touched.
                            if (cert.GetNameInfo(X509NameType.SimpleName, false) != CertificateName)
                            {
                                Logger.Log(AlertLevels.Error, $"{certFilename} is not {CertificateName}; it is not installed.");
                                return;
                            }
                            // Root is written before My, so if the second add fails the
                            // certificate is already trusted and the outer catch logs the error.
                            AddCertToStore(StoreName.Root, cert);
                            AddCertToStore(StoreName.My, cert);
                            Logger.Log(AlertLevels.Info,
                                $"Added {CertificateName} to Certificate stores ('Root' and 'My') successfully.");
                        }
                        catch (Exception)
                        {
                            Logger.Log(AlertLevels.Error, $"Error occurred while trying to install {certFilename}");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error, $"Error occurred while trying to install {CertificateName} with exception: {e}");
                }
            }
        }

        private static void AddCertToStore(StoreName storeName, X509Certificate2 cert)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            // ReadWrite on a LocalMachine store needs enough rights to change machine-wide
            // certificates; without them Open or Add throws into the caller's catch.
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
        }
    }
}
