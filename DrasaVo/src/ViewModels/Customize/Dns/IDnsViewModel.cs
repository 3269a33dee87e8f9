/*
 * Declares DNS settings: whether Fenlatec DNS is enabled, and the primary and secondary alternate
 * DNS addresses, which are held as plain strings.
 */
using Catel.ExceptionHandling;
using Catel.IoC;
using Catel.MVVM;
using DrasaVo.ViewModels.Customize.ConnectionType;
using DrasaVo.Core.Services;
using System.Net;

namespace DrasaVo.ViewModels.Customize.Dns
{
    public interface IDnsViewModel
    {

        bool IsFenlatecDnsEnabled { get; set; }

        string AlternateDnsPrimaryAddress { get; set; }

        string AlternateDnsSecondaryAddress { get; set; }
    }
}
