/*
 * Sends one WhatsApp chat message as a form-encoded POST built from the UltraMsg configuration
 * section. The result is reported only as a bool, so callers never see an exception or the reply
 * body.
 */
using System.Text.Json;

namespace AxonSense.Services
{
    // UltraMsg WhatsApp API'si üzerinden mesaj gönderen servis
    public class UltraMsgService
    {
        private readonly HttpClient _httpClient;
        private readonly IConfigurationSection _ayarlar;

        public UltraMsgService(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _ayarlar = configuration.GetSection("UltraMsg");
        }

        // Mesaj gönderildiyse true; hata cevabı, başarısız durum kodu veya ulaşılamayan sunucuda false
        public async Task<bool> MesajGonder(string telefon, string mesaj)
        {
            // A missing Token setting is sent as an empty value, while telefon and mesaj go in
            // exactly as given.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "token", _ayarlar["Token"] ?? "" },
                { "to", telefon },
                { "body", mesaj }
            });

            try
            {
                var cevap = await _httpClient.PostAsync($"{_ayarlar["BaseUrl"]}/{_ayarlar["InstanceId"]}/messages/chat", form);
                if (!cevap.IsSuccessStatusCode)
                {
                    return false;
                }

                using var json = JsonDocument.Parse(await cevap.Content.ReadAsStringAsync());
                // A 200 reply still counts as failure unless it has a sent property whose text is
                // exactly true. An error object such as {"error":"Wrong token"} therefore gives
                // false.
                return json.RootElement.TryGetProperty("sent", out var gonderildi) && gonderildi.ToString() == "true";
            }
            catch (Exception)
            {
                // Network failures and reply bodies that are not JSON both end here.
                return false;
            }
        }
    }
}
