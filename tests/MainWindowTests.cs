/*
 * Drives Form1 through its constructor, reads its private tray icon by reflection and finds its
 * labels through the Ui helpers. It also checks the Theme glass card on a bare bitmap. Each form
 * test starts from Stub.Reset, so Form1 finds at start only what the test writes first: saved
 * window coordinates, a session file, or the session left by an earlier form in the same test.
 */
using System.IO;
using System.Reflection;

namespace TalroVan.Tests;

/// <summary>
/// Start and sign-in, through Form1 as Program creates it, and the Theme drawing it rests on.
/// </summary>
public class MainWindowTests
{
    [Fact]
    public void Minimized_start_shows_only_the_tray_and_Open_shows_the_window_at_its_saved_place()
    {
        Stub.Reset();
        new AppSettings { WindowX = 40, WindowY = 30 }.Save();
        Ui.Run(() =>
        {
            using var form = new Form1(minimized: true, designPreview: false);
            form.Show();
            Ui.WaitFor(() => !form.Visible, "the window to hide");
            // The tray icon is a private field, so it is read by reflection. If the _tray field is
            // renamed, GetField returns null and the call fails before any assertion.
            var tray = (NotifyIcon)typeof(Form1).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
            Assert.True(tray.Visible);

            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Открыть").PerformClick();
            // Pumping for 200 ms lets the messages queued by the menu click be processed before
            // Visible and Location are read.
            Ui.Pump(200);
            Assert.True(form.Visible);
            // The expected point is the WindowX and WindowY saved above, so Open must restore the
            // saved place.
            Assert.Equal(new Point(40, 30), form.Location);
            form.Close();
        });
    }

    [Fact]
    public void Sign_in_answers_empty_fields_locally_shows_the_servers_error_and_survives_a_restart()
    {
        Stub.Reset();
        Ui.Run(() =>
        {
            using (var form = new Form1(minimized: false, designPreview: true))
            {
                form.Show();
                Ui.WaitForText(form, "Вход в аккаунт");
                // The empty fields are answered before any await, so no request is made.
                Ui.Click("Войти", form);
                Assert.NotNull(Ui.Visible(form, "Введите e-mail и пароль."));

                Ui.Field(form, "E-mail").Input.Text = Stub.Demo;
                Ui.Field(form, "Пароль").Input.Text = "wrong-password";
                Ui.Click("Войти", form);
                Ui.WaitForText(form, "Неверный e-mail или пароль");

                Ui.Field(form, "Пароль").Input.Text = Stub.DemoPassword;
                Ui.Click("Войти", form);
                // Reaching the no-subscription message shows that the demo account is signed in;
                // that account holds no paid subscription in these tests.
                Ui.WaitForText(form, "Нет активной подписки");
                Assert.Contains(Ui.All(form).OfType<Label>(), l => l.Visible && l.Text == Stub.Demo);
                form.Close();
            }

            // A second Form1 reads what the first left in the settings folder. Finding the e-mail
            // on it shows that the session was saved and restored.
            using var restarted = new Form1(minimized: false, designPreview: true);
            restarted.Show();
            Ui.WaitForText(restarted, Stub.Demo);
            restarted.Close();
        });
    }

    [Fact]
    public void A_cached_glass_card_is_drawn_at_its_bounds()
    {
        using var canvas = new Bitmap(200, 160);
        using (var g = Graphics.FromImage(canvas))
            new Theme.GlassCardCache().Draw(g, new Rectangle(100, 80, 80, 60), 12);
        // The card covers x 100 to 180 and y 80 to 140, so (140, 110) lies inside it and (40, 30)
        // lies outside. A new 32-bit Bitmap starts fully transparent, so only drawn pixels have
        // non-zero alpha.
        Assert.NotEqual(0, canvas.GetPixel(140, 110).A);
        Assert.Equal(0, canvas.GetPixel(40, 30).A);
    }

    [Fact]
    public void A_session_the_server_refuses_goes_back_to_sign_in()
    {
        Stub.Reset();
        Directory.CreateDirectory(Stub.ConfigDir);
        // The session file holds a token the server refuses. Form1 is expected to delete the file
        // and return to the sign-in screen.
        File.WriteAllText(Path.Combine(Stub.ConfigDir, "session"), "expired-token");
        Ui.Run(() =>
        {
            using var form = new Form1(minimized: false, designPreview: true);
            form.Show();
            Ui.WaitFor(() => !File.Exists(Path.Combine(Stub.ConfigDir, "session")), "the session to be dropped");
            Ui.WaitForText(form, "Вход в аккаунт");
            form.Close();
        });
    }
}
