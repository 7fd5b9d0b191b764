/*
 * Walks PaymentForm through plan choice, promo codes, each payment method and a restart, using
 * PaymentService for the second test account. Both the shared settings object and a fresh
 * AppSettings.Load are checked, so the pending payment's id and method must be saved to disk as
 * well as held in memory. The reopened form resumes from that saved payment and finishes once the
 * backend's stub endpoint marks it PAID.
 */
namespace TalroVan.Tests;

/// <summary>
/// Renewal through PaymentForm and PaymentService, as the account panel opens it.
/// </summary>
public class PaymentTests
{
    /// <summary>
    /// The form counts as being on its waiting screen once the status check has finished and the
    /// waiting text shows.
    /// </summary>
    static bool Polled(Control form) => Ui.Visible(form, "Проверяем статус...") == null && Ui.Visible(form, "Ожидаем оплату...") != null;

    [Fact]
    public void Renewal_checks_promo_codes_waits_on_each_method_resumes_after_restart_and_finishes_when_paid()
    {
        Stub.Reset();
        var payments = new PaymentService(Stub.SignIn(Stub.Second, Stub.SecondPassword));
        var settings = AppSettings.Load();
        string? paymentId = null;
        Ui.Run(() =>
        {
            using (var form = new PaymentForm(payments, settings))
            {
                form.Show();
                Ui.WaitForText(form, "Месяц");
                Ui.Click("Месяц", form);
                Ui.WaitForText(form, "Способ оплаты");

                var promo = Ui.Field(form, "Промокод (необязательно)").Input;
                promo.Text = "NOPE";
                Ui.Click("Применить", form);
                Ui.WaitForText(form, "Промокод не найден");
                promo.Text = "welcome20";
                Ui.Click("Применить", form);
                // The month costs 199 ₽, and after the welcome20 code the form shows 160 ₽ with
                // the old price alongside.
                Ui.WaitForText(form, "160 ₽  (было 199 ₽)");

                // Each pair holds a button caption and the method name the form is expected to
                // store. Stars comes last, and its payment is left pending for the reopened form
                // below.
                foreach (var (button, method) in new[] { ("Банковская карта / СБП", "lava"), ("USDT (Bybit)", "bybit"), ("Криптовалюта", "heleket"), ("Telegram Stars", "stars") })
                {
                    Ui.Click(button, form);
                    Ui.WaitFor(() => Polled(form), method + " waiting screen");
                    Assert.Equal(method, settings.PendingPaymentMethod);
                    Assert.Equal(method, AppSettings.Load().PendingPaymentMethod);
                    paymentId = settings.PendingPaymentId;
                    if (method == "stars") break;

                    // Cancelling clears the pending id at once, before the form returns to the
                    // method choice.
                    Ui.ClickLink((LinkLabel)Ui.Visible(form, "Отменить и выбрать другой способ")!);
                    Assert.Null(settings.PendingPaymentId);
                    Ui.WaitForText(form, "Способ оплаты");
                }
                form.Close();
            }

            // A new form on freshly loaded settings finds the stars payment saved earlier and
            // resumes polling it.
            using var reopened = new PaymentForm(payments, AppSettings.Load());
            reopened.Show();
            Ui.WaitFor(() => Polled(reopened), "the resumed payment");
            Stub.SetPaymentStatus(paymentId!, "PAID");
            Ui.WaitForText(reopened, "Оплата получена — подписка продлена!");
            Assert.True(reopened.PaymentCompleted);
            // Completion must also clear the pending payment from the saved settings.
            Assert.Null(AppSettings.Load().PendingPaymentId);
            reopened.Close();
        });
    }
}
