/*
 * Defines the kinds of failure that automatic troubleshooting distinguishes.
 */
namespace DrasaVo.ViewModels.AutomaticTroubleshooting
{
    public enum FailureType
    {
        Reported,
        InitialState,
        UIError,
    }
}
