/*
 * Fetches a zip of CA certificates through a tumbler manager, extracts one expected certificate
 * file and installs it into the local machine's Root and My stores if its name matches
 * CertificateName. DownloadAndInstallCertificate returns at once and runs the download in the
 * background. When that work finishes, InstallCertificate runs and uses the presence of the zip
 * and of the extracted file to decide whether to go on. IsCertificateInstalled is a separate
 * read-only check against the Root store. All outcomes, good or bad, are only written to the log.
 */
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
using QuaveVia.Interfaces;
using TeltaLix.Interfaces.Mothership;

namespace QuaveVia.Classes
{
    public class TrustedCaCertificateManager : ITrustedCaCertificateManager
    {
        /// <summary>
        /// Resolved from the service locator on every access rather than cached.
        /// </summary>
        static Log.ILogger Logger => Catel.IoC.ServiceLocator.Default.ResolveType<Log.ILogger>();

        /// <summary>
        /// Name of the file expected inside the zip; InstallCertificate deletes any earlier copy
        /// before extracting.
        /// </summary>
        private string _certificateFileName = "velnelor-ikev2-cacert.cer";
        /// <summary>
        /// Used two ways: as a subject-name search in IsCertificateInstalled, and as an exact match
        /// against the extracted certificate's simple name before install.
        /// </summary>
        public string CertificateName { get; set; } = "Certum Trusted Network CA";
        private string _certZipName = "velnelor-ikev2-cacerts.zip";

        public bool IsCertificateInstalled()
        {
            X509Store certStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadOnly);
            // The final true means only certificates that pass chain validation are counted, so an
            // installed but untrusted or expired match reports false.
            X509Certificate2Collection certsByName = certStore.Certificates.Find(X509FindType.FindBySubjectName, CertificateName, true);
            return certsByName != null && certsByName.Count > 0;
        }

        public void DownloadAndInstallCertificate(ITumblerManager tumblerManager)
        {
            var information = this.GetServiceLocator().ResolveType<IInformation>();
            string appDir = Path.GetDirectoryName(information.ApplicationPath);
            string certDownloadPath = Path.Combine(appDir, "Config\\");

            string certZipPath = Path.Combine(certDownloadPath, _certZipName);
            Uri certDownloadUri = new Uri("https://downloads.vpnvendor.example/downloads/certificates/" + _certZipName);

            // A zip left over from an earlier run would pass InstallCertificate's existence check,
            // so it is removed before the new download.
            if (File.Exists(certZipPath))
            {
                File.Delete(certZipPath);
            }

            // Not awaited, so callers get control back before the download or install has happened
            // and learn the result only from the log.
            Task.Run(async () =>
            {
                Logger.Log(Log.AlertLevels.Info, $"Downloading {_certZipName} from {certDownloadUri}");
                using (var webClient = this.Resolve<IWebClient>())
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            // The tumbler manager supplies the URI actually fetched; the local
                            // path stays fixed so InstallCertificate can find the result.
                            async Task DownloadCertificate(Uri tumbledUri)
                            {
                                await webClient.DownloadFileTaskAsync(tumbledUri, certZipPath);
                            }

                            return tumblerManager.TryRequestAsync(certDownloadUri, DownloadCertificate);
                        }).ContinueWith(t => InstallCertificate(certZipPath, certDownloadPath));
                    }
                    catch (AggregateException aggregateError)
                    {
                        foreach (var err in aggregateError.InnerExceptions.Where(e => e is WebException).Select(e => e as WebException)
                            .Where(w => w != null))
                        {
                            Logger.Log(Log.AlertLevels.Warning,
                                $"Certificate zip download failed for {certDownloadUri} ({err.Status}): {err.Message}");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log(Log.AlertLevels.Error,
                            $"Error occurred while trying to download {_certZipName} from {certDownloadUri}: {e}");
                    }

                }
            });
        }

        private void InstallCertificate(string certZipPath, string certDirPath)
        {
            
            FileInfo certFile = new FileInfo(certZipPath);
            if (certFile.Exists)
            {
                try
                {
                    string fullPath = Path.Combine(certDirPath, _certificateFileName);
                    // Extraction into a folder that already holds a same-named file raises an
                    // IOException, so the old certificate file is cleared first.
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                    }
                    ZipFile.ExtractToDirectory(certZipPath, certDirPath);

                    FileInfo infoFile = new FileInfo(fullPath);
                    // The zip is deleted only when the expected file came out of it; otherwise it
                    // stays on disk.
                    if (infoFile.Exists)
                    {
                        //All went well, delete the zip file
                        File.Delete(certZipPath);

                        Logger.Log(Log.AlertLevels.Info, $"Certificate file extracting from zip to {fullPath} was successful.");

                        try
                        {
                            X509Certificate2 cert = new X509Certificate2(fullPath);
                            // Exact, case-sensitive comparison of the simple name (usually the
                            // common name); any other certificate in the zip is logged and
                            // skipped.
                            if (cert.GetNameInfo(X509NameType.SimpleName, false) != CertificateName)
                            {
                                Logger.Log(Log.AlertLevels.Error, fullPath + " is not " + CertificateName + "; it is not installed.");
                                return;
                            }
                            // Root is written before My, so a failure on My can leave the
                            // certificate in Root only; both writes need write access to the
                            // LocalMachine stores.
                            AddCertToStore(StoreName.Root, cert);
                            AddCertToStore(StoreName.My, cert);
                            Logger.Log(Log.AlertLevels.Info, "Added " + CertificateName + " to Certificate stores ('Root' and 'My') successfully.");
                        }
                        catch (Exception)
                        {
                            Logger.Log(Log.AlertLevels.Error, "Error occurred while trying to install " + fullPath);
                        }
                    }
                }
                catch (Exception og)
                {
                    Logger.Log(Log.AlertLevels.Error, string.Format("Error occurred while trying to install {0} with exception: {1}", CertificateName, og));
                }
            }
        }
        /// <summary>
        /// Opens the chosen LocalMachine store for writing, adds the certificate and closes it;
        /// exceptions pass up to InstallCertificate's handler.
        /// </summary>
        static void AddCertToStore(StoreName storeName, X509Certificate2 cert)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);

            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);

            store.Close();
        }
    }
}
