/*
 * Defines login outcomes; Failed is an alias with the same value as Failure.
 */
namespace DrasaVo.Enums
{
    public enum LoginResult
    {
        Success,
        Failure,
        Duplicate,
        Failed = Failure
    }
}
