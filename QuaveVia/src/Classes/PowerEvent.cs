using System;
using QuaveVia.Enums;

namespace QuaveVia.Classes
{
    /// <summary>
    /// One suspend or resume of the machine, when it was seen and how.
    /// </summary>
    public class PowerEvent
    {
        public PowerEvent(PowerEventType powerEventType, PowerEventDetectionMethod powerEventDetectionMethod)
        {
            Time = DateTime.Now;
            PowerEventType = powerEventType;
            PowerEventDetectionMethod = powerEventDetectionMethod;
        }

        public DateTime Time { get; }
        public PowerEventType PowerEventType { get; }
        public PowerEventDetectionMethod PowerEventDetectionMethod { get; }
    }
}
