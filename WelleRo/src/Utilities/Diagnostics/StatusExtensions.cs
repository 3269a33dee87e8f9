/*
 * Treats Canceled, Failed and Succeeded as final; any other Status value, such as Unknown or
 * InProgress, counts as not completed.
 */
namespace WelleRo.Utilities.Diagnostics
{
    public static class StatusExtensions
    {
        public static bool IsCompleted(this Status status)
        {
            switch (status)
            {
                case Status.Canceled:
                case Status.Failed:
                case Status.Succeeded:
                    return true;
                default:
                    return false;
            }
        }
    }
}
