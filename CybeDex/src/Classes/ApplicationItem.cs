/*
 * Holds one application entry: its name, executable paths, icon, key and the connection behavior
 * picked for it. The setters of AppIcon, ApplicationName, ShouldAutomaticallyConnect and
 * ConnectionBehavior store the value and then raise PropertyChanged with the property's own name,
 * even when the new value equals the old one. The remaining auto-properties raise nothing, so a
 * view bound to them does not refresh when they change.
 */
using System.Collections.Generic;
using System.ComponentModel;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Media;
using WelleRo.Utilities;
using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex.Classes
{
    public class ApplicationItem : IApplicationItem, INotifyPropertyChanged
    {
        /// <summary>
        /// The icon is a WPF ImageSource and is left out of data-contract serialization; it is held
        /// as an object so that the service, where WPF is missing, can use this class.
        /// </summary>
        [IgnoreDataMember]
        private object _appIcon;
        /// <summary>
        /// The property is marked as well because, for a type without [DataContract], the
        /// data-contract serializer picks up public properties rather than the private field.
        /// </summary>
        [IgnoreDataMember]
        public object AppIcon {
            get { return _appIcon; }
            set {
                _appIcon = value;
                OnPropertyChanged();
            }
        }
        public bool UserAdded { get; set; }

        private string _applicationName;
        public string ApplicationName
        {
            get { return _applicationName; }
            set {
                _applicationName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Assigning a new list or editing the existing one raises no PropertyChanged.
        /// </summary>
        public List<string> ApplicationExecutablePathList { get; set; }

        public string Key { get; set; }
        public bool Removed { get; set; }
        public bool HasSid { get; set; }


        private bool _shouldAutomaticallyConnect;

        public bool ShouldAutomaticallyConnect
        {
            get => _shouldAutomaticallyConnect;
            set
            {
                _shouldAutomaticallyConnect = value;
                OnPropertyChanged();
            }
        }


        private PerAppBehavior _connectionBehavior;

        public PerAppBehavior ConnectionBehavior
        {
            get
            {
                return _connectionBehavior;
            }
            set
            {
                _connectionBehavior = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing; with no
        /// subscribers the null-conditional call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
