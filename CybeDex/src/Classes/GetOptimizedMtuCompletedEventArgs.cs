/*
 * Declares the two delegate types for handlers of an optimized-MTU result and of an optimized-MTU
 * failure.
 */
using CybeDex.Enums;

namespace CybeDex.Classes
{
    public delegate void GetOptimizedMtuCompletedEventHandler(object sender, GetOptimizedMtuCompletedEventArgs e);

    public delegate void GetOptimizedMtuErrorEventHandler(object sender, GetOptimizedMtuErrorEventArgs e);
}
