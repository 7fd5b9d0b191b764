/*
 * Wraps the web API calls for listing tariffs, checking promo codes, creating payments and polling
 * payment status, and turns their JSON replies into plain result objects. Every method sends its
 * request through the shared AuthService's AuthorizedRequestAsync and parses the third tuple
 * element as a JSON document. Exceptions during parsing never leave a method: each catch turns
 * them into an empty list, null, or a result marked as failed. CreatePaymentAsync yields the
 * PaymentId, and for Bybit a StatusToken, which the two status methods accept as arguments.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalroVan;

/// <summary>Тариф</summary>
public sealed record Tariff(
    string Id,
    string Name,
    string? Description,
    int PriceRub,
    int DurationDays,
    int DeviceLimit,
    int TrafficLimitGb);

/// <summary>Результат проверки промокода</summary>
public sealed record PromoCheckResult(
    bool Valid,
    string? Error,
    int DiscountRub,
    int BonusDays,
    int FinalPriceRub,
    string? Description);

/// <summary>Результат создания платежа</summary>
public sealed class PaymentCreateResult
{
    /// <summary>
    /// True only when the server answered with "ok": true (or a promo granted the subscription);
    /// when false, Error holds the server's error text or a built-in fallback message.
    /// </summary>
    public bool Ok { get; init; }
    public string? Error { get; init; }

    /// <summary>Промокодом подписка уже выдана</summary>
    public bool Instant { get; init; }

    /// <summary>Способ оплаты: lava / heleket / bybit / stars</summary>
    public string? Method { get; init; }

    public string? PaymentId { get; init; }
    public int AmountRub { get; init; }

    // Lava / Heleket / Stars
    public string? PaymentUrl { get; init; }

    // Bybit — данные для перевода
    public string? BybitUid { get; init; }
    /// <summary>
    /// Filled only on the bybit branch of CreatePaymentAsync; 0 when the reply lacks usdtAmount or
    /// rubRate.
    /// </summary>
    public double BybitUsdtAmount { get; init; }
    public double BybitRubRate { get; init; }
    public DateTime? ExpiresAt { get; init; }
    /// <summary>
    /// GetBybitStatusAsync takes this value as statusToken and adds it to the check query.
    /// </summary>
    public string? StatusToken { get; init; }
}

/// <summary>Результат проверки статуса платежа</summary>
public sealed record PaymentStatusResult(
    string Status, string? TariffName, int? DurationDays, int? DeviceLimit);

/// <summary>Тарифы и оплата подписки</summary>
public sealed class PaymentService
{
    /// <summary>
    /// Every request in this class goes through this one service.
    /// </summary>
    private readonly AuthService _auth;

    public PaymentService(AuthService auth)
    {
        _auth = auth;
    }

    public async Task<List<Tariff>> GetTariffsAsync()
    {
        // A failed request yields an empty list, so callers cannot tell a failure apart from a
        // server that offers no tariffs.
        var (success, _, data) = await _auth.AuthorizedRequestAsync(HttpMethod.Get, "/api/web/tariffs", null);
        if (!success) return new List<Tariff>();

        try
        {
            // A missing required property (GetProperty throws) or a non-integer price lands in the
            // catch, which drops the whole list rather than just the bad item.
            using var doc = JsonDocument.Parse(data!);
            var root = doc.RootElement;
            if (!root.TryGetProperty("tariffs", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return new List<Tariff>();

            var list = new List<Tariff>();
            foreach (var item in arr.EnumerateArray())
            {
                // A null id or name becomes an empty string; trafficLimitGb becomes 0 when it is
                // absent or not a number, for example JSON null.
                list.Add(new Tariff(
                    item.GetProperty("id").GetString() ?? "",
                    item.GetProperty("name").GetString() ?? "",
                    item.TryGetProperty("description", out var d) ? d.GetString() : null,
                    item.GetProperty("priceRub").GetInt32(),
                    item.GetProperty("durationDays").GetInt32(),
                    item.GetProperty("deviceLimit").GetInt32(),
                    item.TryGetProperty("trafficLimitGb", out var tr) && tr.ValueKind == JsonValueKind.Number ? tr.GetInt32() : 0));
            }
            return list;
        }
        catch
        {
            return new List<Tariff>();
        }
    }

    public async Task<PromoCheckResult> ValidatePromoAsync(string code, string tariffId)
    {
        // There is no early return on failure: the body is parsed even when success is false, so
        // the server's "error" text can reach the caller.
        var (success, _, data) = await _auth.AuthorizedRequestAsync(
            HttpMethod.Post, "/api/web/promo/validate",
            new { code, tariffId });

        try
        {
            using var doc = JsonDocument.Parse(data!);
            var root = doc.RootElement;

            // Only a JSON literal true counts as valid; a string "true" or the number 1 is treated
            // as invalid. An "error" that is present but null gives a null Error.
            if (!success || !root.TryGetProperty("valid", out var valid) || valid.ValueKind != JsonValueKind.True)
            {
                var err = root.TryGetProperty("error", out var e) ? e.GetString() : "Промокод недействителен";
                return new PromoCheckResult(false, err, 0, 0, 0, null);
            }

            // finalPriceRub is not kind-checked, so a null value makes GetInt32 throw and the
            // result becomes the "could not check" failure.
            return new PromoCheckResult(
                true, null,
                root.TryGetProperty("discountRub", out var disc) && disc.ValueKind == JsonValueKind.Number ? disc.GetInt32() : 0,
                root.TryGetProperty("bonusDays", out var bd) && bd.ValueKind == JsonValueKind.Number ? bd.GetInt32() : 0,
                root.TryGetProperty("finalPriceRub", out var fp) ? fp.GetInt32() : 0,
                root.TryGetProperty("description", out var desc) ? desc.GetString() : null);
        }
        catch
        {
            return new PromoCheckResult(false, "Не удалось проверить промокод", 0, 0, 0, null);
        }
    }

    /// <summary>Создать платёж (или выдать подписку по промокоду)</summary>
    /// <param name="method">lava / heleket / bybit / stars</param>
    public async Task<PaymentCreateResult> CreatePaymentAsync(string tariffId, string method, string? promoCode)
    {
        // Stars uses its own endpoint and its body leaves out method; every other method sends it
        // in the body to the shared endpoint.
        var path = method == "stars" ? "/api/web/payment/stars" : "/api/web/payment";
        object body = method == "stars"
            ? new { tariffId, promoCode }
            : new { tariffId, method, promoCode };
        var (success, _, data) = await _auth.AuthorizedRequestAsync(HttpMethod.Post, path, body);

        try
        {
            using var doc = JsonDocument.Parse(data!);
            var root = doc.RootElement;

            // Mirrors the promo check: the body is parsed even when success is false, so a JSON
            // error message from the server is kept.
            if (!success || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                var err = root.TryGetProperty("error", out var e) ? e.GetString() : "Не удалось создать платёж";
                return new PaymentCreateResult { Ok = false, Error = err };
            }

            // An instant reply returns no Method, PaymentId or URL; the caller only learns that
            // the subscription was already granted.
            if (root.TryGetProperty("instant", out var inst) && inst.ValueKind == JsonValueKind.True)
                return new PaymentCreateResult { Ok = true, Instant = true };

            // The method in the reply overrides the requested one; the argument is used only when
            // the reply has none.
            var m = root.TryGetProperty("method", out var me) ? me.GetString() : method;
            var paymentId = root.TryGetProperty("paymentId", out var pid) ? pid.GetString() : null;
            // amount wins over amountRub: {"amount": 500, "amountRub": 490} gives 500, and if
            // neither is numeric the result is 0.
            var amount = root.TryGetProperty("amount", out var amt) && amt.ValueKind == JsonValueKind.Number
                ? amt.GetInt32()
                : (root.TryGetProperty("amountRub", out var amt2) && amt2.ValueKind == JsonValueKind.Number ? amt2.GetInt32() : 0);

            // Bybit needs transfer details instead of a link, so it returns before the URL lookup.
            if (m == "bybit")
            {
                return new PaymentCreateResult
                {
                    Ok = true,
                    Method = m,
                    PaymentId = paymentId,
                    AmountRub = amount,
                    BybitUid = root.TryGetProperty("ourUid", out var ourUid) ? ourUid.GetString() : null,
                    BybitUsdtAmount = root.TryGetProperty("usdtAmount", out var usdt) ? usdt.GetDouble() : 0,
                    BybitRubRate = root.TryGetProperty("rubRate", out var rate) ? rate.GetDouble() : 0,
                    ExpiresAt = root.TryGetProperty("expiresAt", out var exp) && exp.ValueKind == JsonValueKind.String
                        ? exp.GetDateTime()
                        : null,
                    StatusToken = root.TryGetProperty("statusToken", out var st) ? st.GetString() : null,
                };
            }

            // Lava reads paymentUrl, while Heleket and Stars read invoiceUrl; an unrecognised
            // method still returns Ok with a null URL.
            var paymentUrl = m switch
            {
                "lava" => root.TryGetProperty("paymentUrl", out var pu) ? pu.GetString() : null,
                "heleket" => root.TryGetProperty("invoiceUrl", out var iu) ? iu.GetString() : null,
                "stars" => root.TryGetProperty("invoiceUrl", out var su) ? su.GetString() : null,
                _ => null,
            };

            return new PaymentCreateResult
            {
                Ok = true,
                Method = m,
                PaymentId = paymentId,
                PaymentUrl = paymentUrl,
                AmountRub = amount,
            };
        }
        catch
        {
            return new PaymentCreateResult { Ok = false, Error = "Не удалось разобрать ответ сервера" };
        }
    }

    public async Task<PaymentStatusResult?> GetStatusAsync(string paymentId)
    {
        // The id is escaped because it is placed straight into the query string.
        var (success, _, data) = await _auth.AuthorizedRequestAsync(
            HttpMethod.Get, $"/api/payments/status?id={Uri.EscapeDataString(paymentId)}", null);
        // A null result covers a failed request, an unparsable body and a missing status, so
        // callers cannot tell these cases apart.
        if (!success) return null;

        try
        {
            using var doc = JsonDocument.Parse(data!);
            var root = doc.RootElement;

            string? status = root.TryGetProperty("status", out var s) ? s.GetString() : null;
            if (status == null) return null;

            var tariffName = root.TryGetProperty("tariffName", out var tn) ? tn.GetString() : null;
            // Both numbers stay null unless they are present and numeric, unlike the 0 defaults
            // used elsewhere in this class.
            int? durationDays = root.TryGetProperty("durationDays", out var dd) && dd.ValueKind == JsonValueKind.Number
                ? dd.GetInt32() : null;
            int? deviceLimit = root.TryGetProperty("deviceLimit", out var dl) && dl.ValueKind == JsonValueKind.Number
                ? dl.GetInt32() : null;

            return new PaymentStatusResult(status, tariffName, durationDays, deviceLimit);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Проверить статус платежа Bybit P2P</summary>
    public async Task<string?> GetBybitStatusAsync(string paymentId, string? statusToken)
    {
        var path = $"/api/payments/bybit/check?id={Uri.EscapeDataString(paymentId)}";
        // The token parameter is added only for a non-empty value, so a null or "" token sends
        // just the id.
        if (!string.IsNullOrEmpty(statusToken))
            path += $"&token={Uri.EscapeDataString(statusToken)}";
        var (success, _, data) = await _auth.AuthorizedRequestAsync(HttpMethod.Get, path, null);
        if (!success) return null;

        try
        {
            using var doc = JsonDocument.Parse(data!);
            // A missing status gives null; a non-string status makes GetString throw, and the
            // catch also returns null.
            return doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
