internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // PerMonitorV2 lets the forms rescale when moved between monitors with different DPI.
        // net48 has no SetHighDpiMode; -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2, and where
        // user32 lacks the call (older Windows, Mono) the default awareness stays.
        try { SetProcessDpiAwarenessContext(-4); } catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);
}
