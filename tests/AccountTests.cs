namespace TalroVan.Tests;

/// <summary>
/// The account panel with what Form1 hands it: the loaded MeResult, its AuthService and settings.
/// </summary>
public class AccountTests
{
    [Fact]
    public void Referral_link_copies_and_password_change_checks_locally_then_asks_the_server()
    {
        Stub.Reset();
        var auth = Stub.SignIn(Stub.Demo, Stub.DemoPassword);
        var me = Stub.Sync(auth.GetMeAsync)!;
        Ui.Run(() =>
        {
            using var form = new AccountForm(me, auth, new PaymentService(auth), AppSettings.Load());
            form.Show();
            Ui.Click("Копир.", form);
            Assert.NotNull(Ui.Visible(form, "Скопировано"));
            Assert.Equal(me.ReferralWebLink, Clipboard.GetText());

            var current = Ui.Field(form, "Текущий пароль").Input;
            var next = Ui.Field(form, "Новый пароль (мин. 8 символов)").Input;
            current.Text = Stub.DemoPassword;
            next.Text = "short";
            Ui.Click("Сменить пароль", form);
            Assert.NotNull(Ui.Visible(form, "Введите текущий пароль и новый (мин. 8 символов)."));

            current.Text = "not-the-password";
            next.Text = "brand-new-pass";
            Ui.Click("Сменить пароль", form);
            Ui.WaitForText(form, "Неверный текущий пароль");

            current.Text = Stub.DemoPassword;
            Ui.Click("Сменить пароль", form);
            Ui.WaitForText(form, "Пароль изменён.");
            form.Close();
        });

        // The new password signs in; the old one is put back for the other tests.
        var again = Stub.SignIn(Stub.Demo, "brand-new-pass");
        Assert.Equal((true, null), Stub.Sync(() => again.ChangePasswordAsync("brand-new-pass", Stub.DemoPassword)));
    }
}
