/*
 * Declares the read-only surface of the connection screen. It holds commands to connect,
 * disconnect and close alerts, plus connection state and sub-status. It also exposes the selected
 * and requested servers with country and region, kill switch and update flags, and time connected.
 * Being IDisposable, it must be released by whoever owns it.
 */
using Catel.MVVM.Base;
using Catel.ExceptionHandling;
using Catel.IoC;
using Catel.MVVM;
using CybeDex.Enums;
using CybeDex.Interfaces;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using DrasaVo.ViewModels.Alerts;
using DrasaVo.ViewModels.Customize;
using DrasaVo.ViewModels.Customize.ConnectionType;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.ViewModels
{
    internal interface IConnectionViewModel : IDisposable
    {
        ICommand ConnectCommand { get; }

        ICommand CloseAlertCommand { get; }

        ConnectionSubStatus ConnectionSubStatus { get; }

        ICommand DisconnectCommand { get; }

        string BusinessLogoURL { get; }

        string CountryCode { get; }

        bool IsConnected { get; }

        bool IsKillSwitchActive { get; }

        bool IsUpdateAvailable { get; }

        IServer SelectedServer { get; }

        /// <summary>
        /// Typed as the concrete SystemAlertViewModel, unlike ConnectionTypeVM, which uses an
        /// interface.
        /// </summary>
        SystemAlertViewModel SystemAlertVM { get; }

        IConnectionTypeViewModel ConnectionTypeVM { get; }

        IServer RequestedServer { get; }

        string Region { get; }

        TimeSpan TimeConnected { get; }
    }
}
