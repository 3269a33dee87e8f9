/*
 * Declares an internal pair where only Enable takes a Protocol.
 */
using CybeDex.Enums;

namespace QuaveVia
{
    internal interface IDnsLeakProtectionManager
    {
        void Disable();
        void Enable(Protocol protocol);
    }
}
