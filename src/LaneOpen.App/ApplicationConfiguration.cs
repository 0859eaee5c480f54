internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
    }
}
