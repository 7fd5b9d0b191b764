using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;

// The tests share the settings folder, the stand-in backend and the screen, so they run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroVan.Tests;

/// <summary>
/// Drives the real forms on an STA thread with a WinForms synchronisation context, as the
/// program's message loop does, so their awaits come back to the thread that owns them.
/// </summary>
static class Ui
{
    // Mono posts every await continuation to the thread that first made a WinForms
    // synchronisation context, so all the tests share one UI thread, as the program has one.
    static readonly BlockingCollection<(Action Body, TaskCompletionSource<bool> Done)> Work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var (body, done) in Work.GetConsumingEnumerable())
            {
                try { body(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        var done = new TaskCompletionSource<bool>();
        Work.Add((body, done));
        done.Task.GetAwaiter().GetResult();
    }

    public static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("waited for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static Control? Visible(Control root, string text) =>
        All(root).FirstOrDefault(c => c.Visible && c.Text == text);

    public static void WaitForText(Control root, string text, int timeoutMs = 15000) =>
        WaitFor(() => Visible(root, text) != null, $"\"{text}\"", timeoutMs);

    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });

    public static void Click(string text, Control root) => Click(Visible(root, text) ?? throw new InvalidOperationException("no " + text));

    public static void ClickLink(LinkLabel link) =>
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });

    public static Controls.DarkTextBox Field(Control root, string placeholder) =>
        All(root).OfType<Controls.DarkTextBox>().First(b => b.Input.PlaceholderText == placeholder);
}

/// <summary>
/// The stand-in backend's seeded accounts and its stub-only endpoint.
/// </summary>
static class Stub
{
    public const string Demo = "demo@talrovan.test", DemoPassword = "demo-pass-2026";
    public const string Second = "second@talrovan.test", SecondPassword = "second-pass-2026";

    public static string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalroVan");

    /// <summary>
    /// A fresh install: no settings, session or install marker.
    /// </summary>
    public static void Reset()
    {
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
    }

    public static T Sync<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    public static AuthService SignIn(string email, string password)
    {
        var auth = new AuthService();
        var (ok, error) = Sync(() => auth.SignInAsync(email, password));
        Assert.True(ok, error);
        return auth;
    }

    public static void SetPaymentStatus(string paymentId, string status)
    {
        using var http = new HttpClient();
        var body = new StringContent("{\"status\":\"" + status + "\"}", Encoding.UTF8, "application/json");
        Sync(() => http.PostAsync($"{AuthService.BaseUrl}/stub/payments/{paymentId}/status", body)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Signs the second account in and pays a month for it, as only a test may.
    /// </summary>
    public static void SignInWithActiveSubscription()
    {
        var payments = new PaymentService(SignIn(Second, SecondPassword));
        var payment = Sync(() => payments.CreatePaymentAsync("month", "lava", null));
        SetPaymentStatus(payment.PaymentId!, "PAID");
    }

    public static bool CoreRunning() => Directory.GetDirectories("/proc").Any(d =>
    {
        try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains("sing-box.exe"); }
        catch { return false; }
    });
}
