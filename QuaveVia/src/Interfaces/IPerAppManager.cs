/*
 * Declares a public, parameterless Enable and Disable pair.
 */
namespace QuaveVia.Interfaces
{
    public interface IPerAppManager
    {
        void Enable();
        void Disable();
    }
}
