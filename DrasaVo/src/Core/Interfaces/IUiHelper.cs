/*
 * Declares UI helpers for running actions and functions, plain or task-returning, as awaitable
 * tasks. It also covers finding an ancestor of a given type, checking application, window and
 * thread state, and quitting or terminating the app.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DrasaVo.Core.Interfaces
{
    public interface IUiHelper
    {
        Task Dispatch(Action action);

        Task<T> Dispatch<T>(Func<T> action);

        Task DispatchAsync(Func<Task> action);

        Task<T> DispatchAsync<T>(Func<Task<T>> action);

        T GetFirstAncestor<T>(DependencyObject reference) 
            where T : DependencyObject;

        bool IsApplicationActive();

        bool IsApplicationWindowShown();

        bool IsCurrentThreadUIthread();

        Task QuitUi();

        Task ShowApplicationWindow();

        void TerminateApp();
    }
}
