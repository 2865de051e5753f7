/*
 * These integration tests run the app in memory through WebApplicationFactory. The UltraMsg
 * endpoint is replaced by a primary handler that records each form it receives and answers with a
 * settable body. One factory is shared by every test in the class, so the handler, its recorded
 * requests and the app's device and sensor state carry over between tests. Tests therefore set
 * Cevap and clear Istekler wherever they depend on them. Requests go through one HttpClient, and
 * helper methods assert the status code and parse the JSON.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AxonSense.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AxonSense.Tests
{
    // UltraMsg sunucusunun yerine geçen birincil handler: UltraMsgService'in kurduğu isteği kaydeder, ayarlanan cevabı döner
    public class SahteUltraMsgHandler : HttpMessageHandler
    {
        /// <summary>
        /// Each call is logged with its URI and decoded form before any throw, so a failed attempt
        /// is recorded as well.
        /// </summary>
        public List<(Uri Adres, Dictionary<string, string> Form)> Istekler { get; } = new();
        public string? Cevap { get; set; } // null: sunucuya ulaşılamıyor

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken iptal)
        {
            // The body is read as a query string, matching the form-urlencoded content that
            // MesajGonder posts; a repeated key would be joined by StringValues.ToString.
            var form = QueryHelpers.ParseQuery(await istek.Content!.ReadAsStringAsync(iptal));
            Istekler.Add((istek.RequestUri!, form.ToDictionary(alan => alan.Key, alan => alan.Value.ToString())));
            if (Cevap == null)
            {
                // A thrown HttpRequestException imitates an unreachable server, and MesajGonder
                // turns it into false.
                throw new HttpRequestException("Sunucuya ulaşılamadı");
            }
            // Every non-null reply comes back as 200 OK, so failure cases differ only by their
            // body.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Cevap) };
        }
    }

    public class AxonSenseFabrikasi : WebApplicationFactory<Program>
    {
        public SahteUltraMsgHandler UltraMsg { get; } = new();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // These fixed settings are the values that the LimitAsimi assertions expect word for
            // word.
            builder.UseSetting("UltraMsg:BaseUrl", "http://ultramsg.test");
            builder.UseSetting("UltraMsg:InstanceId", "instance1");
            builder.UseSetting("UltraMsg:Token", "token1");
            // Test services are applied after the app's own registrations, so this fake handler
            // becomes the primary handler of UltraMsgService's typed client.
            builder.ConfigureTestServices(servisler =>
                servisler.AddHttpClient<UltraMsgService>().ConfigurePrimaryHttpMessageHandler(() => UltraMsg));
        }
    }

    // Controller durumunu static alanlarda tuttuğu için bütün testler tek sınıfta, sırayla çalışır
    public class KontrolPanelTestleri : IClassFixture<AxonSenseFabrikasi>
    {
        /// <summary>
        /// This success reply sends sent as the string "true", the form that MesajGonder accepts.
        /// </summary>
        private const string Gonderildi = "{\"sent\":\"true\",\"message\":\"ok\",\"id\":1}";
        private readonly AxonSenseFabrikasi _fabrika;
        private readonly HttpClient _istemci;

        public KontrolPanelTestleri(AxonSenseFabrikasi fabrika)
        {
            _fabrika = fabrika;
            _istemci = fabrika.CreateClient();
        }

        /// <summary>
        /// The status is checked before parsing, so an unexpected code fails the assertion instead
        /// of causing a JSON parse error.
        /// </summary>
        private async Task<JsonElement> JsonGetir(string adres, HttpStatusCode beklenen = HttpStatusCode.OK)
        {
            var cevap = await _istemci.GetAsync(adres);
            Assert.Equal(beklenen, cevap.StatusCode);
            return JsonDocument.Parse(await cevap.Content.ReadAsStringAsync()).RootElement;
        }

        private Task<HttpResponseMessage> SensorGonder(string json)
        {
            return _istemci.PostAsync("/api/device/sensors", new StringContent(json, Encoding.UTF8, "application/json"));
        }

        [Fact]
        public async Task KontrolPaneli_KanallariGercekDurumdanCizer()
        {
            // Reporting gercekDurum=0,0,0,0,1 sets the fifth channel on and the first four off
            // before either page is rendered.
            await JsonGetir("/api/device/check?gercekDurum=0,0,0,0,1");

            foreach (var adres in new[] { "/", "/KontrolPanel/KontrolPanel" })
            {
                var html = await _istemci.GetStringAsync(adres);
                // Both routes must render kanal5 checked, kanal8 present and kanal4 unchecked.
                Assert.Contains("id=\"kanal5\" checked=\"checked\"", html);
                Assert.Contains("id=\"kanal8\"", html);
                Assert.DoesNotContain("id=\"kanal4\" checked", html);
            }
        }

        [Fact]
        public async Task Kanal_AcilipKapanir_CihazBildirinceGuncellenir()
        {
            // Each round sends the command and expects guncelMi to read false until the device
            // pings back with channel 2 at the commanded value.
            foreach (var (komut, acik) in new[] { ("PinAc", true), ("PinKapat", false) })
            {
                await JsonGetir($"/KontrolPanel/{komut}/2");
                Assert.False((await JsonGetir("/KontrolPanel/DurumKontrol/2")).GetProperty("guncelMi").GetBoolean());

                // When acik is true the query is gercekDurum=0,1, and its second position is
                // reported in pinResult under key "2".
                var ping = await JsonGetir($"/api/device/check?gercekDurum=0,{(acik ? 1 : 0)}");
                Assert.Equal(acik, ping.GetProperty("pinResult").GetProperty("2").GetBoolean());

                var durum = await JsonGetir("/KontrolPanel/DurumKontrol/2");
                Assert.True(durum.GetProperty("guncelMi").GetBoolean());
                Assert.Equal(acik, durum.GetProperty("gercekDurum").GetBoolean());
            }

            // Channel 9 is rejected: the two commands answer 404 while DurumKontrol answers 400.
            Assert.Equal(HttpStatusCode.NotFound, (await _istemci.GetAsync("/KontrolPanel/PinAc/9")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _istemci.GetAsync("/KontrolPanel/PinKapat/9")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _istemci.GetAsync("/KontrolPanel/DurumKontrol/9")).StatusCode);
        }

        [Fact]
        public async Task SensorVerisi_AlinirVeCanliOkunur()
        {
            Assert.Equal(HttpStatusCode.OK, (await SensorGonder("{\"sicaklik\":24.5,\"nem\":40,\"co2\":800,\"mq2Raw\":312}")).StatusCode);

            var oku = await JsonGetir("/KontrolPanel/SensorOku");
            Assert.Equal(24.5, oku.GetProperty("sensorData").GetProperty("sicaklik").GetDouble());
            Assert.Equal(800, oku.GetProperty("sensorData").GetProperty("co2").GetDouble());
            Assert.Equal(312, oku.GetProperty("sensorData").GetProperty("mq2Raw").GetInt32());
            Assert.True(oku.GetProperty("baglantiDurumu").GetBoolean());
            Assert.Equal("Sensör ve Gaz Ölçüm Verisi", oku.GetProperty("sonPaketIcerigi").GetString());

            // An empty body is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await SensorGonder("")).StatusCode);
        }

        [Fact]
        public async Task GrafikVerisi_GecmisiBesDakikadaBirKaydeder()
        {
            string once = DateTime.Now.ToString("HH:mm");
            await SensorGonder("{\"sicaklik\":22,\"nem\":50}");
            DateTime sonra = DateTime.Now;

            var gecmis = await JsonGetir("/KontrolPanel/GrafikVerisiGetir");
            Assert.Equal(JsonValueKind.Array, gecmis.ValueKind);
            // Kayıt yalnızca saatin dakikası 5'in katıyken alınır
            bool kayitVar = gecmis.EnumerateArray().Any(kayit => kayit.GetProperty("saat").GetString() == sonra.ToString("HH:mm"));
            // The assertion runs only when the upload stayed within one clock minute, because
            // otherwise the expected entry's minute is unknown. For example, an upload at 10:35
            // must add a 10:35 entry, while one at 10:36 must not add a 10:36 entry.
            if (once == sonra.ToString("HH:mm"))
            {
                Assert.Equal(sonra.Minute % 5 == 0, kayitVar);
            }
        }

        [Fact]
        public async Task WhatsAppTest_UltraMsgCevabiniBildirir()
        {
            // A successful reply lets WhatsAppTest answer 200, which JsonGetir expects by default.
            _fabrika.UltraMsg.Cevap = Gonderildi;
            await JsonGetir("/KontrolPanel/WhatsAppTest");

            // An error object and an unreachable server must both produce a 400 whose message
            // mentions UltraMsg Token.
            foreach (var cevap in new[] { "{\"error\":\"Wrong token\"}", null })
            {
                _fabrika.UltraMsg.Cevap = cevap;
                var hata = await JsonGetir("/KontrolPanel/WhatsAppTest", HttpStatusCode.BadRequest);
                Assert.Contains("UltraMsg Token", hata.GetProperty("mesaj").GetString());
            }
        }

        [Fact]
        public async Task LimitAsimi_OnBesDakikadaBirUyariGonderir()
        {
            const string asim = "{\"sicaklik\":22,\"nem\":50,\"co2\":3000}";
            var istekler = _fabrika.UltraMsg.Istekler;

            // WhatsApp'a ulaşılamazken yükleme yine alınır ve bekleme süresi başlamaz
            _fabrika.UltraMsg.Cevap = null;
            Assert.Equal(HttpStatusCode.OK, (await SensorGonder(asim)).StatusCode);

            _fabrika.UltraMsg.Cevap = Gonderildi;
            // Clearing the log leaves only the requests made by the next upload.
            istekler.Clear();
            await SensorGonder(asim);
            // Because the failed attempt did not start the wait, this upload sends exactly one
            // warning with the configured address, token and the CO2 reading.
            var (adres, form) = Assert.Single(istekler);
            Assert.Equal("http://ultramsg.test/instance1/messages/chat", adres.ToString());
            Assert.Equal("token1", form["token"]);
            Assert.Equal("+900000000000", form["to"]);
            Assert.Contains("CO2: 3000", form["body"]);

            // A second over-limit upload inside the wait sends nothing, so only one request stays
            // recorded.
            await SensorGonder(asim);
            Assert.Single(istekler);
        }
    }
}
