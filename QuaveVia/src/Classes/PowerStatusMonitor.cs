/*
 * Collects timestamped power events in each monitor's own list, from two sources. The static
 * OnPowerEvent hands each event to every monitor in the shared RunningMonitors list. Each monitor
 * also opens its own WMI watcher in Start. Start registers the monitor before it tries WMI, so
 * service events still arrive when WMI is unavailable. Stop unregisters the monitor and releases
 * the watcher, and Dispose only calls Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using WelleRo.Utilities;
using Log;
using QuaveVia.Enums;
using QuaveVia.Interfaces;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Records the suspends and resumes seen while it runs: those the service receives from the
    /// service control manager (Win32, through <see cref="OnPowerEvent"/>) and those WMI reports
    /// where it is available.
    /// </summary>
    internal class PowerStatusMonitor : IPowerStatusMonitor
    {
        /// <summary>
        /// Only these two EventType values of Win32_PowerManagementEvent become events;
        /// OnWmiPowerEvent drops any other value.
        /// </summary>
        private const ushort WmiSuspending = 4;
        private const ushort WmiResuming = 7;

        /// <summary>
        /// Shared by all instances and locked on itself; being in this list is what IsRunning
        /// reports and what makes a monitor receive OnPowerEvent.
        /// </summary>
        private static readonly List<PowerStatusMonitor> RunningMonitors = new List<PowerStatusMonitor>();
        private readonly List<PowerEvent> _powerEvents = new List<PowerEvent>();
        private ManagementEventWatcher _watcher;

        public IList<PowerEvent> PowerEvents
        {
            // Returns a copy, so a caller can enumerate it while WMI or service callbacks keep
            // adding events.
            get { lock (_powerEvents) return _powerEvents.ToList(); }
        }

        public bool IsRunning
        {
            get { lock (RunningMonitors) return RunningMonitors.Contains(this); }
        }

        /// <summary>
        /// Hands a power event of the machine to every running monitor.
        /// </summary>
        public static void OnPowerEvent(PowerEventType powerEventType)
        {
            lock (RunningMonitors)
            {
                // Each running monitor gets its own PowerEvent object; Add takes the monitor's
                // list lock while RunningMonitors is still held.
                RunningMonitors.ForEach(monitor => monitor.Add(new PowerEvent(powerEventType, PowerEventDetectionMethod.Win32)));
            }
        }

        public void Start()
        {
            lock (RunningMonitors)
            {
                // A second Start returns here, so no second watcher is opened.
                if (RunningMonitors.Contains(this))
                    return;
                RunningMonitors.Add(this);
            }

            try
            {
                _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_PowerManagementEvent"));
                _watcher.EventArrived += OnWmiPowerEvent;
                _watcher.Start();
            }
            catch (Exception e)
            {
                // With no watcher, the monitor stays registered and Stop skips the disposal.
                _watcher = null;
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Debug, $"Power events come from the service only, WMI has none: {e.Message}");
            }
        }

        public void Stop()
        {
            lock (RunningMonitors)
            {
                RunningMonitors.Remove(this);
            }

            // Clearing the field first means a later Stop finds null and does not dispose the
            // watcher again.
            var watcher = _watcher;
            _watcher = null;
            if (watcher != null)
            {
                watcher.EventArrived -= OnWmiPowerEvent;
                watcher.Stop();
                watcher.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnWmiPowerEvent(object sender, EventArrivedEventArgs e)
        {
            var eventType = Convert.ToUInt16(e.NewEvent["EventType"]);
            if (eventType == WmiSuspending)
                Add(new PowerEvent(PowerEventType.Suspending, PowerEventDetectionMethod.WMI));
            else if (eventType == WmiResuming)
                Add(new PowerEvent(PowerEventType.Resuming, PowerEventDetectionMethod.WMI));
        }

        private void Add(PowerEvent powerEvent)
        {
            lock (_powerEvents)
            {
                _powerEvents.Add(powerEvent);
            }
        }
    }
}
