/*
 * Event arguments for an update-spec lookup error, carrying no data.
 */
using System;

namespace CybeDex.Classes
{
    public class GetAvailableUpdateSpecErrorEventArgs : EventArgs
    {
    }
}
