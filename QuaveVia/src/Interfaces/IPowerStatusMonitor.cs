/*
 * Declares an internal disposable monitor exposing recorded PowerEvent entries as a list, with
 * Start, Stop and IsRunning.
 */
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using QuaveVia.Classes;
using QuaveVia.Enums;

namespace QuaveVia.Interfaces
{
    internal interface IPowerStatusMonitor : IDisposable
    {
        IList<PowerEvent> PowerEvents { get; }

        bool IsRunning { get; }

        void Start();
        void Stop();
    }
}
