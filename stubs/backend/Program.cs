// Stand-in for the service's backend (sign-in, account, billing, subscription), for tests and
// ./start.sh. It serves the client's API on loopback from data.json and what the requests change,
// kept in memory. Only the sessions it issues outlive it, as the service's own do: they go to
// sessions.json beside data.json (token -> e-mail); payments, password changes and subscriptions
// start afresh from data.json at each start. It answers unpaid: payments stay PENDING until a
// test's own call to POST /stub/payments/{id}/status changes them. It also opens the TCP ports of
// the nodes it lists on loopback addresses of this machine, so pings are real; they carry no VPN
// traffic.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
var accounts = data["accounts"]!.AsArray().Select(a => a!.AsObject()).ToList();
var tariffs = data["tariffs"]!.AsArray().Select(t => t!.AsObject()).ToList();
var promos = data["promoCodes"]!.AsArray().Select(p => p!.AsObject()).ToList();
var nodes = data["nodes"]!.AsArray().Select(n => n!.AsObject()).ToList();
var sessions = new Dictionary<string, JsonObject>();
string sessionsFile = Path.Combine(AppContext.BaseDirectory, "sessions.json");
// A missing or unreadable file means no sessions; an e-mail no seeded account has is dropped.
try
{
    foreach (var (token, email) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(sessionsFile)) ?? new())
        if (accounts.FirstOrDefault(a => (string?)a["email"] == email) is { } account) sessions[token] = account;
}
catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
var payments = new Dictionary<string, JsonObject>();
var installs = new HashSet<string>();
var gate = new object();

// Every listed node but those marked "listen": false accepts TCP connections and closes them.
foreach (var node in nodes.Where(n => (bool?)n["listen"] != false))
{
    var listener = new TcpListener(IPAddress.Parse((string)node["host"]!), (int)node["port"]!);
    listener.Start();
    _ = Task.Run(async () =>
    {
        while (true) (await listener.AcceptTcpClientAsync()).Dispose();
    });
}

var app = WebApplication.CreateBuilder(args).Build();

IResult Error(int status, string message, object? extra = null) =>
    Results.Json(extra ?? new { error = message }, statusCode: status);

JsonObject? Account(HttpContext ctx)
{
    string auth = ctx.Request.Headers.Authorization.ToString();
    lock (gate)
        return auth.StartsWith("Bearer ") && sessions.TryGetValue(auth[7..], out var a) ? a : null;
}

async Task<JsonObject> Body(HttpContext ctx)
{
    try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())?.AsObject() ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}

DateTime? Expires(JsonObject account) => (DateTime?)account["expiresAt"];

// The price after a promo code, or the reason the code does not apply.
(int Discount, int BonusDays, string? Error, JsonObject? Promo) ApplyPromo(string? code, JsonObject tariff)
{
    if (string.IsNullOrWhiteSpace(code)) return (0, 0, null, null);
    var promo = promos.FirstOrDefault(p => string.Equals((string?)p["code"], code.Trim(), StringComparison.OrdinalIgnoreCase));
    if (promo == null) return (0, 0, "Промокод не найден", null);
    int price = (int)tariff["priceRub"]!;
    int discount = promo["discountPercent"] is { } pct ? price * (int)pct / 100 : (int?)promo["discountRub"] ?? 0;
    return (Math.Min(price, discount), (int?)promo["bonusDays"] ?? 0, null, promo);
}

void Activate(JsonObject account, JsonObject tariff, int bonusDays)
{
    var from = Expires(account) is DateTime e && e > DateTime.UtcNow ? e : DateTime.UtcNow;
    account["expiresAt"] = from.AddDays((int)tariff["durationDays"]! + bonusDays);
    account["tariffName"] = (string?)tariff["name"];
    account["deviceLimit"] = (int)tariff["deviceLimit"]!;
    account["subscriptionStatus"] = "ACTIVE";
}

app.MapPost("/api/web/auth/login", async (HttpContext ctx) =>
{
    var body = await Body(ctx);
    string? email = (string?)body["email"], password = (string?)body["password"];
    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) return Error(400, "Введите e-mail и пароль");
    var account = accounts.FirstOrDefault(a => string.Equals((string?)a["email"], email.Trim(), StringComparison.OrdinalIgnoreCase));
    if (account == null || (string?)account["password"] != password) return Error(401, "Неверный e-mail или пароль");
    string token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
    lock (gate)
    {
        sessions[token] = account;
        File.WriteAllText(sessionsFile, JsonSerializer.Serialize(sessions.ToDictionary(s => s.Key, s => (string?)s.Value["email"])));
    }
    return Results.Json(new { token });
});

app.MapGet("/api/web/me", (HttpContext ctx) =>
{
    if (Account(ctx) is not { } a) return Error(401, "Требуется вход");
    string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    return Results.Json(new
    {
        email = (string?)a["email"],
        name = (string?)a["name"],
        telegramUsername = (string?)null,
        hasTelegram = false,
        subscriptionUrl = $"{baseUrl}/sub/{(string?)a["subscriptionToken"]}",
        subscriptionStatus = Expires(a) is DateTime e ? (e > DateTime.UtcNow ? "ACTIVE" : "EXPIRED") : null,
        tariffName = (string?)a["tariffName"],
        expiresAt = Expires(a),
        deviceLimit = (int?)a["deviceLimit"],
        deviceCount = (int?)a["deviceCount"] ?? 0,
        announcement = (string?)a["announcement"],
        referralCode = (string?)a["referralCode"],
        referralWebLink = $"{baseUrl}/r/{(string?)a["referralCode"]}",
        referralCount = (int?)a["referralCount"] ?? 0,
        referralRewardIsPercent = (bool?)a["referralRewardIsPercent"] ?? false,
        referralBalanceRub = (double?)a["referralBalanceRub"] ?? 0,
        referralBonusDays = (int?)a["referralBonusDays"] ?? 0,
    });
});

app.MapPost("/api/web/auth/change-password", async (HttpContext ctx) =>
{
    if (Account(ctx) is not { } a) return Error(401, "Требуется вход");
    var body = await Body(ctx);
    if ((string?)body["currentPassword"] != (string?)a["password"]) return Error(400, "Неверный текущий пароль");
    string? next = (string?)body["newPassword"];
    if (next == null || next.Length < 8) return Error(400, "Новый пароль должен быть не короче 8 символов");
    a["password"] = next;
    return Results.Json(new { ok = true });
});

app.MapGet("/api/web/tariffs", () => Results.Json(new { tariffs }));

app.MapPost("/api/web/promo/validate", async (HttpContext ctx) =>
{
    if (Account(ctx) is null) return Error(401, "Требуется вход");
    var body = await Body(ctx);
    var tariff = tariffs.FirstOrDefault(t => (string?)t["id"] == (string?)body["tariffId"]);
    if (tariff == null) return Error(400, "", new { valid = false, error = "Тариф не найден" });
    var (discount, bonusDays, error, promo) = ApplyPromo((string?)body["code"], tariff);
    if (promo == null) return Error(400, "", new { valid = false, error = error ?? "Введите промокод" });
    return Results.Json(new
    {
        valid = true,
        discountRub = discount,
        bonusDays,
        finalPriceRub = (int)tariff["priceRub"]! - discount,
        description = (string?)promo["description"],
    });
});

async Task<IResult> CreatePayment(HttpContext ctx, string? forcedMethod)
{
    if (Account(ctx) is not { } account) return Error(401, "Требуется вход");
    var body = await Body(ctx);
    string? method = forcedMethod ?? (string?)body["method"];
    if (method is not ("lava" or "heleket" or "bybit" or "stars"))
        return Error(400, "", new { ok = false, error = "Неизвестный способ оплаты" });
    var tariff = tariffs.FirstOrDefault(t => (string?)t["id"] == (string?)body["tariffId"]);
    if (tariff == null) return Error(400, "", new { ok = false, error = "Тариф не найден" });
    var (discount, bonusDays, error, _) = ApplyPromo((string?)body["promoCode"], tariff);
    if (error != null) return Error(400, "", new { ok = false, error });
    int amount = (int)tariff["priceRub"]! - discount;
    if (amount == 0)
    {
        lock (gate) Activate(account, tariff, bonusDays);
        return Results.Json(new { ok = true, instant = true });
    }

    string id = "pay_" + Guid.NewGuid().ToString("N")[..12];
    var payment = new JsonObject
    {
        ["id"] = id, ["status"] = "PENDING", ["method"] = method, ["tariffId"] = (string?)tariff["id"],
        ["bonusDays"] = bonusDays, ["statusToken"] = Guid.NewGuid().ToString("N"), ["email"] = (string?)account["email"],
    };
    lock (gate) payments[id] = payment;
    if (method == "bybit")
    {
        double rate = (double)data["bybit"]!["rubRate"]!;
        return Results.Json(new
        {
            ok = true, method, paymentId = id, amountRub = amount,
            ourUid = (string?)data["bybit"]!["uid"],
            usdtAmount = Math.Round(amount / rate, 2),
            rubRate = rate,
            expiresAt = DateTime.UtcNow.AddMinutes(30),
            statusToken = (string?)payment["statusToken"],
        });
    }
    // The payment pages are the processors' own; .invalid marks these links as stand-ins.
    string url = $"https://pay.invalid/{method}/{id}";
    return method == "lava"
        ? Results.Json(new { ok = true, method, paymentId = id, amountRub = amount, paymentUrl = url })
        : Results.Json(new { ok = true, method, paymentId = id, amountRub = amount, invoiceUrl = url });
}

app.MapPost("/api/web/payment", async (HttpContext ctx) => { return await CreatePayment(ctx, null); });
app.MapPost("/api/web/payment/stars", async (HttpContext ctx) => { return await CreatePayment(ctx, "stars"); });

app.MapGet("/api/payments/status", (string id) =>
{
    JsonObject? p;
    lock (gate) payments.TryGetValue(id, out p);
    if (p == null) return Error(404, "Платёж не найден");
    var tariff = tariffs.First(t => (string?)t["id"] == (string?)p["tariffId"]);
    return Results.Json(new
    {
        status = (string?)p["status"],
        tariffName = (string?)tariff["name"],
        durationDays = (int)tariff["durationDays"]! + (int)p["bonusDays"]!,
        deviceLimit = (int)tariff["deviceLimit"]!,
    });
});

app.MapGet("/api/payments/bybit/check", (string id, string? token) =>
{
    JsonObject? p;
    lock (gate) payments.TryGetValue(id, out p);
    if (p == null) return Error(404, "Платёж не найден");
    if ((string?)p["statusToken"] != token) return Error(403, "Неверный токен");
    return Results.Json(new { status = (string?)p["status"] });
});

app.MapGet("/sub/{token}", (string token) =>
{
    var account = accounts.FirstOrDefault(a => (string?)a["subscriptionToken"] == token);
    if (account == null) return Results.NotFound();
    if (!(Expires(account) > DateTime.UtcNow)) return Results.StatusCode(403);
    var links = nodes.Select(n => $"vless://{(string?)n["uuid"]}@{(string?)n["host"]}:{(int)n["port"]!}?{(string?)n["query"]}#{Uri.EscapeDataString((string?)n["name"] ?? "")}");
    return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", links))));
});

app.MapPost("/api/web/install", async (HttpContext ctx) =>
{
    var body = await Body(ctx);
    string? installId = (string?)body["installId"];
    if (string.IsNullOrEmpty(installId)) return Error(400, "installId обязателен");
    lock (gate) installs.Add(installId);
    Console.WriteLine($"install {installId} version {(string?)body["version"]} ({installs.Count} in all)");
    return Results.Json(new { ok = true });
});

// Stub-only: what a payment processor's callback does. PAID extends the account by the tariff.
app.MapPost("/stub/payments/{id}/status", async (string id, HttpContext ctx) =>
{
    string? status = (string?)(await Body(ctx))["status"];
    if (status is not ("PENDING" or "PAID" or "FAILED" or "EXPIRED")) return Error(400, "Неизвестный статус");
    lock (gate)
    {
        if (!payments.TryGetValue(id, out var p)) return Error(404, "Платёж не найден");
        if (status == "PAID" && (string?)p["status"] != "PAID")
        {
            var account = accounts.First(a => (string?)a["email"] == (string?)p["email"]);
            Activate(account, tariffs.First(t => (string?)t["id"] == (string?)p["tariffId"]), (int)p["bonusDays"]!);
        }
        p["status"] = status;
    }
    return Results.Json(new { ok = true });
});

app.Run();
