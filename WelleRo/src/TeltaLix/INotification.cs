/*
 * Describes a notification: image, message, an action command with its label, and whether an
 * ignore command applies.
 */
using System;

using System.Windows.Input;

namespace WelleRo.TeltaLix
{
    public interface INotification
    {
        Uri ImageUri { get; set; }

        string Message { get; set; }

        string CommandMessage { get; set; }

        ICommand Command { get; set; }

        bool IsIgnorable { get; set; }

        ICommand IgnoreCommand { get; set; }
    }
}
