/*
 * Declares an internal contract with only parameterless Enable and Disable.
 */
namespace QuaveVia
{
    internal interface ITunnelIntegrityManager
    {
        void Enable();
        void Disable();
    }
}
