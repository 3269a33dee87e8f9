/*
 * Declares a system alert with a read-only id and a settable link, text and nullable health
 * status.
 */
using Catel.MVVM;
using CybeDex.Enums;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Utilities;
using DrasaVo.Core.Services;

namespace DrasaVo.ViewModels.Alerts
{
    public interface ISystemAlertViewModel
    {
        int Id { get; }

        string Link { get; set; }

        HealthStatus? Status { get; set; }

        string Text { get; set; }
    }
}
