using System.Collections.Generic;
using CybeDex.Enums;

namespace CybeDex
{
    /// <summary>
    /// The port each protocol connects to when no other is chosen.
    /// </summary>
    public class DefaultPortsDictionary : Dictionary<Protocol, int>
    {
    }
}
