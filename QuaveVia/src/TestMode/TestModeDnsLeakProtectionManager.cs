/*
 * Enable ignores its protocol and Disable does nothing, so DNS leak protection never changes.
 */
using CybeDex.Enums;

namespace QuaveVia.TestMode
{
    class TestModeDnsLeakProtectionManager : IDnsLeakProtectionManager
    {
        public void Disable()
        {
        }

        public void Enable(Protocol protocol)
        {
        }
    }
}
