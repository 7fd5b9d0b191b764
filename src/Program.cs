namespace TalroVan;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // --minimized: запуск из автозапуска Windows — сразу в трей
        bool startMinimized = args.Contains("--minimized");
        // --design-preview: принудительно показать окно (для превью/отладки UI)
        bool preview = args.Contains("--design-preview");

        ApplicationConfiguration.Initialize();

        // Счётчик установок: не для превью.
        if (!preview)
            _ = InstallTracker.FireFirstRunAsync();

        var form = new Form1(minimized: startMinimized, designPreview: preview);
        // With both flags given, the minimized start wins and the window is not forced visible
        // here.
        if (preview && !startMinimized)
        {
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Show();
            form.Activate();
        }
        // Run takes the form as its main window, so closing it ends the message loop and the
        // process.
        Application.Run(form);
    }
}
