/*
 * Backs the region picker overlay. Regions lists the choices offered, and Region holds the choice
 * the picker leaves for the caller to read after it closes.
 */
using Catel.Data;
using Catel.MVVM;
using CybeDex.Structs;
using CybeDex.Enums;
using System.Collections.Generic;
using System.Linq;
using DrasaVo.Core.Services;
using DrasaVo.ViewModels;
using DrasaVo.Localization;

namespace DrasaVo.ViewModels.Customize.ConnectionType
{
    public class RegionsModalViewModel : FenlatecViewModel
    {
        public static PropertyData RegionProperty = RegisterProperty(nameof(Region), typeof(string), null, null, false, false);

        public string Region
        {
            get { return GetValue<string>(RegionProperty); }
            set { SetValue(RegionProperty, value); }
        }

        public List<string> Regions
        {
            get
            {
                // Rebuilt on every get. A missing servers service or server list gives an empty
                // list, leaving only the any entry.
                var vpnServerInfos = TryResolve<IServersService>()?.Servers?.ToList<VpnServerInfo>() ?? new List<VpnServerInfo>();

                // Keeps one entry per region name. For example, servers in regions A, B, A give
                // Any, A, B once the any choice is put first.
                var regionList = vpnServerInfos.Select(l => l.Region).Distinct().ToList();
                regionList.Insert(0, Resources.Any);

                return regionList.ToList<string>();
            }
        }
        public RegionsModalViewModel()
        {
        }
    }
}
