using System.Collections.Generic;
using System.Collections.ObjectModel;
using Catel.Data;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using IO = System.IO;
using DrasaVo.Messages;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Overflow.About;

namespace DrasaVo.ViewModels.Overflow
{
    public class LicensesScreenViewModel : SecondaryScreenViewModel
    {
        private const string doubleEmptyLine = "\n\n\n";

        public static readonly PropertyData LicensesProperty = RegisterProperty("Licenses", typeof(ObservableCollection<LicenseViewModel>));

        public ObservableCollection<LicenseViewModel> Licenses
        {
            get => GetValue<ObservableCollection<LicenseViewModel>>(LicensesProperty);
            set => SetValue(LicensesProperty, value);
        }

        private readonly Dictionary<string, KeyValuePair<string, string>> licenseMapping = new Dictionary<string, KeyValuePair<string, string>>
        {
            {"Boost", new KeyValuePair<string, string> ("Copyright Beman Dawes, David Abrahams, 1998-2005.\nCopyright Rene Rivera 2004-2007.", "Licenses/Boost_LICENSE_1_0.txt")},
            {"Json.Net", new KeyValuePair<string, string> ("Copyright (c) 2007 James Newton-King", "Licenses/MIT.txt")},
            {"Log4net", new KeyValuePair<string, string> ("Copyright © 2004-2013 Apache Software Foundation", "Licenses/APACHE-LICENSE-2.0.txt")},
            {"Managed Wifi API", new KeyValuePair<string, string> ("Copyright (c) 2013 Ilya Konstantinov", "Licenses/MIT.txt")},
            {"nsArray NSIS plug-in", new KeyValuePair<string, string> ("Author:   Stuart 'Afrow UK' Welch <afrowuk@afrowsoft.co.uk>\nCompany:  Afrow Soft Ltd\nLanguage: C\nDate:     2nd December 2014\nVersion:  1.1.1.7", "Licenses/nsArray.txt")},
            {"Open Sans Condensed Font", new KeyValuePair<string, string> ("Steve Matteson", "Licenses/APACHE-LICENSE-2.0.txt")},
            {"Open Sans Font", new KeyValuePair<string, string> ("Steve Matteson", "Licenses/APACHE-LICENSE-2.0.txt")},
            {"wintun", new KeyValuePair<string, string>("Layer 3 TUN Driver for Windows\nCopyright (C) 2018-2021 WireGuard LLC", "Licenses/wintun.txt")},
            {"WireGuard", new KeyValuePair<string, string> ("Embeddable WireGuard Tunnel Library\nCopyright (C) 2018-2021 WireGuard LLC", "Licenses/WireGuard.txt")},
            {"WPF NotifyIcon", new KeyValuePair<string, string> ("Copyright © 2008-2022 hardcodet.net", "Licenses/CPOL.txt")},
            {"Gu.Wpf.FlipView", new KeyValuePair<string, string> ("Copyright (c) 2015 Johan Larsson", "Licenses/MIT.txt")},
            {"SkiaSharp", new KeyValuePair<string, string> ("Copyright (c) 2015-2016 Xamarin, Inc.\nCopyright (c) 2017-2018 Microsoft Corporation.","Licenses/MIT.txt")},
        };

        public LicensesScreenViewModel()
        {
            Licenses = new ObservableCollection<LicenseViewModel>();

            var info = this.Resolve<IInformation>();
            // GetDirectoryName returns null for a root path or a null input. The "./" fallback
            // then resolves the license files against the current working directory.
            var baseDirPath = IO.Path.GetDirectoryName(info.ApplicationPath) ?? "./";

            foreach (var license in licenseMapping)
            {
                var depName = license.Key;
                var copyright = license.Value.Key;
                var path = IO.Path.Combine(baseDirPath, license.Value.Value);

                string licenseText = string.Empty;
                // Only IOException is caught; this includes a missing file or directory, since
                // FileNotFoundException and DirectoryNotFoundException derive from it. Other
                // exceptions from opening or reading the file propagate out of the constructor.
                try
                {
                    using (var sr = new IO.StreamReader(path))
                        licenseText = sr.ReadToEnd();
                }
                catch (IO.IOException ex)
                {
                    this.Resolve<Log.ILogger>().Log(Log.AlertLevels.Error, $"Unable to read license for {depName} from {path} due to exception: {ex}.");
                }

                var licenseViewModel = new LicenseViewModel
                {
                    DependencyName = depName,
                    LicenseText = copyright + doubleEmptyLine + licenseText
                };
                Licenses.Add(licenseViewModel);
            }
        }
    }
}
