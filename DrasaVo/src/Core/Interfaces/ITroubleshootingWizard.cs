/*
 * Declares a disposable wizard that reports whether troubleshooting is under way.
 */
using System;

namespace DrasaVo.Core.Interfaces
{
    public interface ITroubleshootingWizard : IDisposable
    {
        bool IsTroubleshooting { get; }
    }
}
