/*
 * Declares the main screen's three child view models: connection, customize and servers. Each has
 * a public setter, so any holder of the interface can swap it out.
 */
using Catel;
using Catel.Data;
using Catel.MVVM;
using System.Windows;
using DrasaVo.ViewModels.Customize;
using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels.Alerts;
using DrasaVo.ViewModels.Servers;

namespace DrasaVo.ViewModels
{
    internal interface IMainScreenViewModel
    {
        IConnectionViewModel ConnectionVM { get; set; }
        ICustomizeViewModel CustomizeVM { get; set; }
        IServersScreenViewModel ServersVM { get; set; }
    }
}
