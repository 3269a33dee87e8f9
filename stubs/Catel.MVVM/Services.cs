// Stand-in for Catel.MVVM (not served by any registry): the dispatcher and language services. No
// one registers them, so the locator creates the default implementation on their first resolve.

using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Catel.IoC;

namespace Catel.Services
{
    [DefaultImplementation(typeof(DispatcherService))]
    public interface IDispatcherService
    {
        Task InvokeAsync(Action action);

        Task<T> InvokeAsync<T>(Func<T> func);

        void Invoke(Action action, bool onlyInvokeWhenNoAccess);
    }

    [DefaultImplementation(typeof(LanguageService))]
    public interface ILanguageService
    {
        CultureInfo PreferredCulture { get; }
    }

    /// <summary>
    /// Runs delegates on the application's UI thread; without an application (no WPF here) on the
    /// calling thread.
    /// </summary>
    public class DispatcherService : IDispatcherService
    {
        public Task InvokeAsync(Action action)
        {
            return InvokeAsync<object>(() =>
            {
                action();
                return null;
            });
        }

        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            var dispatcher = GetDispatcher();
            if (dispatcher == null)
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (Exception ex)
                {
                    return Task<T>.Factory.StartNew(() => throw ex);
                }
            }

            return InvokeOn(dispatcher, func);
        }

        /// <summary>
        /// Apart, because Mono's WindowsBase has no DispatcherOperation&lt;T&gt;: a method that
        /// names it is not compiled there.
        /// </summary>
        private static Task<T> InvokeOn<T>(Dispatcher dispatcher, Func<T> func)
        {
            return dispatcher.InvokeAsync(func).Task;
        }

        /// <summary>
        /// Runs the action inline when the caller is on the UI thread (or there is none), else
        /// through the dispatcher.
        /// </summary>
        public void Invoke(Action action, bool onlyInvokeWhenNoAccess)
        {
            var dispatcher = GetDispatcher();
            if (dispatcher == null || (onlyInvokeWhenNoAccess && dispatcher.CheckAccess()))
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        /// <summary>
        /// The dispatcher of the running application, taken at call time; null where WPF is absent.
        /// </summary>
        private static Dispatcher GetDispatcher()
        {
            try
            {
                return GetApplicationDispatcher();
            }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is TypeLoadException)
            {
                return null;
            }
        }

        private static Dispatcher GetApplicationDispatcher()
        {
            return Application.Current?.Dispatcher;
        }
    }

    public class LanguageService : ILanguageService
    {
        public CultureInfo PreferredCulture => CultureInfo.CurrentUICulture;
    }
}
