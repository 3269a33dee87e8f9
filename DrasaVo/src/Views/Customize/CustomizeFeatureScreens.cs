namespace DrasaVo.Views.Customize
{
    public enum CustomizeFeatureScreens
    {
        /// <summary>
        /// Zero, the default, means no screen; later members number from 1 in order, so reordering
        /// changes their values.
        /// </summary>
        None = 0,

        AutomaticReconnect,      //Automatic reconnect
        BlockMaliciousSites,     //Block malicious sites
        StartupOptions,          //Startup options
        KillSwitch,              //Kill Switch
        Protocols,               //Protocols
        PublicWiFiProtection,    //Public Wifi Protect
        FenlatecDNS,                 //Fenlatec DNS
        Notifications,
        TapAdapter,              //Tap Adapter
        ConnectionPerApp,        //Conn Per App
        ConnectionType,          //Connection Type
    }
}
