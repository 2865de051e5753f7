// Stand-in (yerine geçen) sunucu: UltraMsg WhatsApp API'sinin yerel, küçük bir kopyası.
// Uygulamanın yaptığı tek çağrıyı karşılar: POST /{instanceId}/messages/chat (form: token, to, body).
// Kendi InstanceId ve Token ayarlarını komut satırından veya ortamdan alır; mesajı gerçekten göndermez, konsola yazar.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
int mesajSayaci = 0;

app.MapPost("/{instanceId}/messages/chat", async (string instanceId, HttpRequest istek) =>
{
    var form = await istek.ReadFormAsync();
    string? hata = instanceId != app.Configuration["InstanceId"] ? "Wrong instance id"
        : form["token"] != app.Configuration["Token"] ? "Wrong token"
        : string.IsNullOrEmpty(form["to"]) ? "Wrong phone number: to is empty"
        : string.IsNullOrEmpty(form["body"]) ? "Message body is empty"
        : null;
    if (hata != null)
    {
        return Results.Json(new { error = hata });
    }

    Console.WriteLine($"WhatsApp mesajı -> {form["to"]}\n{form["body"]}\n");
    return Results.Json(new { sent = "true", message = "ok", id = Interlocked.Increment(ref mesajSayaci) });
});

app.Run();
