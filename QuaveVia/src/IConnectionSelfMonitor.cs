/*
 * Declares a disposable monitor with Start, Stop, Trigger and Update calls, read-only IP, country
 * and verification values, and events that pass new IP or country values.
 */
using System;
using System.Net;

namespace QuaveVia
{
    public interface IConnectionSelfMonitor : IDisposable
    {
        bool IsRunning { get; }
        bool IsVerifiedConnected { get; }
        IPAddress PublicIP { get; }
        string CountryCode { get; }

        event Action<IPAddress> PublicIpAddressUpdated;
        event Action<string> CountryCodeUpdated;

        void Start();
        void Stop();
        void Trigger();
        void Update();
    }
}
