/*
 * Checks that SettingsForm writes each change into AppSettings, and that its startup toggle also
 * writes the current user's Run value in the registry. StartupManager.SetEnabled(false) first
 * clears that value so the toggle starts from off. The bypass app list is read back with
 * AppSettings.Load after each click.
 */
using Microsoft.Win32;

namespace TalroVan.Tests;

/// <summary>
/// SettingsForm on the AppSettings that Form1 hands it.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void Toggles_are_kept_and_the_startup_toggle_writes_and_removes_the_Run_value()
    {
        Stub.Reset();
        StartupManager.SetEnabled(false);
        Ui.Run(() =>
        {
            using (var form = new SettingsForm(AppSettings.Load()))
            {
                form.Show();
                // Every toggle is flipped once from its default. Startup and auto-connect start
                // off and protection starts on, as the assertions below show.
                foreach (var toggle in Ui.All(form).OfType<Controls.ToggleSwitch>()) Ui.Click(toggle);
                form.Close();
            }
            var saved = AppSettings.Load();
            Assert.True(saved.LaunchOnStartup);
            Assert.True(saved.AutoConnectOnLaunch);
            Assert.False(saved.ThreatProtectionEnabled);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("--minimized", (string)key!.GetValue("TalroVan"));

            using var reopened = new SettingsForm(saved);
            reopened.Show();
            var toggles = Ui.All(reopened).OfType<Controls.ToggleSwitch>().ToList();
            // The toggles are expected in the order startup, auto-connect, protection.
            Assert.Equal(new[] { true, true, false }, toggles.Select(t => t.IsOn));
            Ui.Click(toggles[0]);
            // Turning the first toggle off must remove the Run value at once, not when the form
            // closes.
            Assert.False(StartupManager.IsEnabled());
            reopened.Close();
        });
    }

    [Fact]
    public void Bypass_apps_are_added_once_with_exe_and_removed()
    {
        Stub.Reset();
        var settings = AppSettings.Load();
        Ui.Run(() =>
        {
            using var form = new SettingsForm(settings);
            form.Show();
            var input = Ui.Field(form, "chrome.exe").Input;
            // "chrome" gains ".exe". "Chrome.EXE" differs only in case, so it is not added again.
            // Blank input is ignored, which leaves exactly one entry.
            foreach (var typed in new[] { "chrome", "Chrome.EXE", "   " })
            {
                input.Text = typed;
                Ui.Click("Добавить", form);
            }
            Assert.Equal(new[] { "chrome.exe" }, AppSettings.Load().SplitTunnelBypassApps);
            Assert.NotNull(Ui.Visible(form, "chrome.exe"));

            // The ✕ link beside an entry removes it, and the emptied list shows Список пуст.
            Ui.ClickLink(Ui.All(form).OfType<LinkLabel>().First(l => l.Text == "✕"));
            Assert.Empty(AppSettings.Load().SplitTunnelBypassApps);
            Assert.NotNull(Ui.Visible(form, "Список пуст"));
            form.Close();
        });
    }
}
