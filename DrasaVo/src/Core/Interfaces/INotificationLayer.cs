/*
 * Declares showing a notification message, optionally with one action button, and closing it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DrasaVo.Core.Interfaces
{
    interface INotificationLayer
    {
        Task Show(string message);

        Task Show(string message, string buttonText, Action buttonAction);

        void Close();
    }
}
