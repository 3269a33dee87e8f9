/*
 * Declares two enums: power-event detection mechanisms and suspend or resume kinds.
 */
using QuaveVia.Classes;

namespace QuaveVia.Enums
{
    public enum PowerEventDetectionMethod { Win32, WMI }

    public enum PowerEventType { Suspending, Resuming }
}
