/*
 * Describes what a view binds to for one protocol entry: its name and text, port values for
 * automatic and manual selection, selection, visibility and validity flags, and commands;
 * implementers must also support disposal.
 */
using System.Windows.Input;
using CybeDex.Enums;

namespace DrasaVo.ViewModels.Customize.Protocols
{
    public interface IProtocolViewModel : System.IDisposable
    {
        ICommand ApplyConfigurationChangesCommand { get; set; }
        string AutomationKey { get; }
        string AvailableManualPorts { get; set; }
        string CurrentAutomaticPort { get; set; }
        string CurrentManualPort { get; set; }
        string CurrentPort { get; set; }
        string DesiredManualPort { get; set; }
        string Description { get; }
        string Name { get; }
        bool HasProtocolConfiguration { get; }
        bool IsConfigurationChanged { get; set; }
        bool IsConfigurationInvalid { get; set; }
        bool IsEnabled { get; set; }
        bool IsSelected { get; set; }
        bool IsVisible { get; set; }
        /// <summary>
        /// Chooses between the automatic and manual port properties; the interface itself does not
        /// tie either one to CurrentPort.
        /// </summary>
        bool IsUsingAutomaticPortSelection { get; set; }
        ICommand LaunchConfigureScreenCommand { get; set; }
        Protocol Protocol { get; set; }
        ICommand SelectProtocolCommand { get; set; }
    }
}
