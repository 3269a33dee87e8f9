/*
 * Splits connect causes into user-started and automatic ones. The listed UI entry points,
 * troubleshooting and settings changes count as manual, while app start and untrusted Wi-Fi do
 * not.
 */
namespace WelleRo.TeltaLix.Enums
{
    public static class FenlatecConnectCauseExtensions
    {
        public static bool IsManualReason(this FenlatecConnectCause cause)
        {
            switch (cause)
            {
                case FenlatecConnectCause.MainScreenConnectButton:
                case FenlatecConnectCause.ServerSelector:
                case FenlatecConnectCause.TaskTray:
                case FenlatecConnectCause.JumpList:
                case FenlatecConnectCause.Notification:
                case FenlatecConnectCause.AutomaticTroubleshooting:
                case FenlatecConnectCause.SettingsChanged:
                    return true;

                case FenlatecConnectCause.AppStart:
                case FenlatecConnectCause.UntrustedWifi:
                    return false;
            }

            // Any cause not listed in the switch also falls through to false, including enum
            // members added later.
            return false;
        }
    }
}
