/*
 * Base view model that adds a once-only dispose pattern and service-lookup helpers on top of
 * Catel's ViewModelBase. It also seeds a bindable Tag with the view model's unique identifier.
 */
using System;
using WelleRo.Utilities;
using Log;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.ViewModels
{
    public class FenlatecViewModel : ViewModelBase, IDisposable, IFenlatecViewModel
    {
        protected bool IsDisposed { get; private set; }

        public static readonly Catel.Data.PropertyData TagProperty = RegisterProperty("Tag", typeof(object));
        public object Tag { get { return GetValue<object>(TagProperty); } set { SetValue(TagProperty, value); } }

        public FenlatecViewModel()
        {
            // Tag starts as Catel's UniqueIdentifier for this instance, but it can be overwritten
            // like any other property.
            Tag = UniqueIdentifier;
        }

        /// <summary>
        /// The guard makes repeated calls harmless. IsDisposed becomes true only after
        /// Dispose(true) returns, so overrides still see false while they run.
        /// </summary>
        public void Dispose() {
            if (IsDisposed) {
                return;
            }

            Dispose(true);
            IsDisposed = true;
        }

        protected virtual void Dispose(bool isDisposing) { }


        protected void Dispatch(Action action)
        {
            Resolve<IUiHelper>().Dispatch(action);
        }

        protected void LogInfo(string logMessage)
        {
            Resolve<ILogger>().Log(AlertLevels.Information, logMessage);
        }

        protected T Resolve<T>()
        {
            return ObjectExtensions.Resolve<T>(this);
        }
        /// <summary>
        /// Unlike Resolve, this uses the OrDefault lookup, and callers such as MainScreenViewModel
        /// check the result for null.
        /// </summary>
        protected T TryResolve<T>()
        {
            return ObjectExtensions.ResolveOrDefault<T>(this);
        }
    }
}
