/*
 * Defines troubleshooting outcomes; Unknown is first, so it is the enum's default value.
 */
namespace DrasaVo.ViewModels.AutomaticTroubleshooting
{
    public enum ProgressResult
    { 
        Unknown,
        Success,
        Failure,
        Error,
        Canceled,
    }
}
