/*
 * Installs certificates into the local machine's certificate stores: a CA certificate goes into
 * both the trusted root and personal stores, and a password-protected client certificate goes into
 * the personal store. A missing file is skipped with a console message.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace InstallCertificates;

class Program
{
    static void Main(string[] args)
    {
        string caCerPath = "Northwind-Inc.cer";
        string clientCerPath = "northwind-client.p12";
        // Both paths are replaced only when exactly two arguments are given; any other count keeps
        // the defaults.
        if (args.Length == 2)
        {
            caCerPath = args[0];
            clientCerPath = args[1];
        }

        string clientPassword = "CLIENT_PASSWORD_PLACEHOLDER";
        char[] passwordChars = clientPassword.ToCharArray();
        SecureString securePassword = new SecureString();
        // Populate the SecureString safely
        foreach (char c in passwordChars)
        {
            securePassword.AppendChar(c);
        }

        if (File.Exists(caCerPath))
        {
            // Load the CA certificate
            X509Certificate2 caCert = new X509Certificate2(caCerPath);
            AddCertToStore(StoreName.Root, caCert);
            AddCertToStore(StoreName.My, caCert);
        }
        else
        {
            Console.WriteLine("Unable to locate {0}, skipping certificate import.", caCerPath);
        }

        if (File.Exists(clientCerPath))
        {
            // MachineKeySet with PersistKeySet keeps the private key in the machine key store
            // after the process exits, and Exportable lets it be exported later.
            AddCertToStore(StoreName.My, new X509Certificate2(clientCerPath, securePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
        }
        else
        {
            Console.WriteLine("Unable to locate {0}, skipping certificate import.", clientCerPath);
        }
    }

    static void AddCertToStore(StoreName storeName, X509Certificate2 cert)
    {
        // Writing to LocalMachine stores needs elevated rights, otherwise Open throws.
        X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        store.Close();
    }
}
