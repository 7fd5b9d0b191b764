/*
 * Drives Form1's server list, connect button and auto-connect, and checks the sing-box core
 * through Stub.CoreRunning, which scans /proc command lines. Rows and their names are read from
 * the form's single FlowLayoutPanel. The connect button is pressed by invoking OnMouseClick at a
 * fixed point on the form. Tests that need a subscription sign in the second account, and the test
 * without one signs in the demo account. Each test checks the status text and the core's process
 * together.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TalroVan.Tests;

/// <summary>
/// The server list, the tunnel and auto-connect, through Form1.
/// </summary>
public class ServerTests
{
    /// <summary>
    /// These are the node names expected to answer ping. RowName also matches a row captioned
    /// Недоступный, so such a row would make the list comparison fail.
    /// </summary>
    static readonly string[] Reachable = { "Нидерланды", "Германия", "Финляндия" };

    static List<Control> Rows(Form1 form) =>
        Ui.All(form).OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().Where(r => r.Visible).ToList();

    static string RowName(Control row) => row.Controls.Cast<Control>().First(c => Reachable.Contains(c.Text) || c.Text == "Недоступный").Text;

    static void ClickConnectButton(Form1 form) =>
        typeof(Form1).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 190, 245, 0) });

    static Form1 Open(bool designPreview = true)
    {
        var form = new Form1(minimized: false, designPreview: designPreview);
        form.Show();
        return form;
    }

    [Fact]
    public void Without_an_active_subscription_no_server_is_listed_and_renewal_is_offered()
    {
        Stub.Reset();
        Stub.SignIn(Stub.Demo, Stub.DemoPassword);
        Ui.Run(() =>
        {
            using var form = Open();
            Ui.WaitForText(form, "Нет активной подписки — серверы недоступны. Продлите её в аккаунте.");
            Assert.NotNull(Ui.Visible(form, "Продлить подписку"));
            // Without a subscription the list stays empty, and a click on connect must leave the
            // status at Не подключено with no core started.
            Assert.Empty(Rows(form));
            ClickConnectButton(form);
            Ui.Pump(300);
            Assert.NotNull(Ui.Visible(form, "Не подключено"));
            Assert.False(Stub.CoreRunning());
            form.Close();
        });
    }

    [Fact]
    public void Reachable_nodes_are_listed_by_ping_and_a_favourite_moves_first_and_stays()
    {
        Stub.Reset();
        Stub.SignInWithActiveSubscription();
        Ui.Run(() =>
        {
            string favourite;
            using (var form = Open())
            {
                Ui.WaitFor(() => Rows(form).Count > 0, "the server list");
                var rows = Rows(form);
                Assert.Equal(Reachable.OrderBy(n => n), rows.Select(RowName).OrderBy(n => n));
                // Each row's ping label ends in " мс", and its numbers must rise down the list.
                var pings = rows.Select(r => int.Parse(r.Controls.Cast<Control>().Single(c => c.Text.EndsWith(" мс")).Text.Split(' ')[0])).ToList();
                Assert.Equal(pings.OrderBy(p => p), pings);

                // The last row is starred so that its move to first place is visible. The reorder
                // is checked at once, without a wait.
                favourite = RowName(rows.Last());
                Ui.Click(rows.Last().Controls.Cast<Control>().Single(c => c.Text == "☆"));
                Assert.Equal(favourite, RowName(Rows(form)[0]));
                form.Close();
            }

            using var restarted = Open();
            Ui.WaitFor(() => Rows(restarted).Count > 0, "the server list");
            // A restarted form must again put the favourite first and show a filled star, so the
            // star has to be saved.
            Assert.Equal(favourite, RowName(Rows(restarted)[0]));
            Assert.Contains(Rows(restarted)[0].Controls.Cast<Control>(), c => c.Text == "★");
            restarted.Close();
        });
    }

    [Fact]
    public void Connect_runs_the_core_with_the_node_bypass_apps_and_ads_rule_and_disconnect_ends_it()
    {
        Stub.Reset();
        // The bypass app saved here must reach the core's config. Threat protection keeps its
        // default, which is on, so the ads rule set is expected below.
        new AppSettings { SplitTunnelBypassApps = { "chrome.exe" } }.Save();
        Stub.SignInWithActiveSubscription();
        Ui.Run(() =>
        {
            using var form = Open();
            Ui.WaitFor(() => Rows(form).Count > 0, "the server list");
            string node = RowName(Rows(form)[0]);
            ClickConnectButton(form);
            Ui.WaitForText(form, "Подключено · " + node);
            Assert.True(Stub.CoreRunning());
            // VpnCore.ConfigPath is the config file the core was started with. It is checked for
            // the bypass app, the ads rule set and the tunnel interface name.
            string config = File.ReadAllText(VpnCore.ConfigPath);
            Assert.Contains("\"chrome.exe\"", config);
            Assert.Contains("\"rule_set\": \"geosite-category-ads-all\"", config);
            Assert.Contains("\"interface_name\": \"TalroVan\"", config);

            ClickConnectButton(form);
            Ui.WaitForText(form, "Не подключено");
            Assert.False(Stub.CoreRunning());
            form.Close();
        });
    }

    [Fact]
    public void Auto_connect_connects_after_sign_in_and_a_core_that_dies_shows_disconnected()
    {
        Stub.Reset();
        new AppSettings { AutoConnectOnLaunch = true }.Save();
        Stub.SignInWithActiveSubscription();
        Ui.Run(() =>
        {
            using var form = Open(designPreview: false);
            Ui.WaitFor(() => Ui.All(form).Any(c => c.Visible && c.Text.StartsWith("Подключено · ")), "auto-connect");
            // The core is killed from outside, as a crash would end it, so Form1 must notice the
            // exit and show Соединение прервано.
            foreach (var core in Process.GetProcesses().Where(p => File.Exists($"/proc/{p.Id}/cmdline") && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("sing-box.exe")))
                core.Kill();
            Ui.WaitForText(form, "Соединение прервано");

            ClickConnectButton(form);
            Ui.WaitFor(Stub.CoreRunning, "the core to start again");
            form.Close();
            // Closing the form must stop the core it started.
            Assert.False(Stub.CoreRunning());
        });
    }
}
