/*
 * Declares building a crash report from the failing exception and app runtime.
 */
using System;

namespace DrasaVo.Core.Interfaces
{
    public interface ICrashReportManager
    {
        void GenerateCrashReport(Exception crashingException, TimeSpan appRunTime);
    }
}
