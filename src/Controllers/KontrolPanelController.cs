/*
 * Receives relay and sensor packets from a device over HTTP and serves a dashboard that reads them
 * back. Button clicks only record a requested state for channels 1–8. The device learns those
 * requests in the reply to its check call and reports its actual states in the same call, which
 * the page polls to confirm a toggle. Sensor posts replace the latest reading, add a chart point
 * at most once per five-minute mark, and pass the reading to the alarm service. All state sits in
 * static fields, so it is shared across requests.
 */
using AxonSense.Models;
using AxonSense.Services; //WhatsApp servisi için eklendi
using Microsoft.AspNetCore.Mvc;

namespace AxonSense.Controllers
{
    public class KontrolPanelController : Controller
    {
        // Kontrol Paneli ekranı
        [Route("/")]
        [Route("KontrolPanel/KontrolPanel")]
        public IActionResult KontrolPanel()
        {
            // Renders the states the device last reported, not the requested ones, so a fresh page
            // shows what the relays actually are.
            return View(_gercekDurumlar);
        }

        /// <summary>
        /// Both the ping and the sensor post set this. MinValue means no packet since startup,
        /// which SensorOku shows as "Bağlantı Yok".
        /// </summary>
        private static DateTime _sonCihazBaglantisi = DateTime.MinValue;
        private static string _sonPaketIcerigi = "Bekleniyor...";

        // WhatsApp ve limitlerimiz için Sensör Servisi
        private readonly SensorKontrolServisi _sensorKontrolServisi;

        // Constructor (Kurucu Metot) ile servisi dışarıdan alıyoruz
        public KontrolPanelController(SensorKontrolServisi sensorKontrolServisi)
        {
            // Controllers are created per request, which is why the shared state lives in static
            // fields rather than in instance fields like this one.
            _sensorKontrolServisi = sensorKontrolServisi;
        }

        // Paneldeki Aç/Kapat Butonları
        private static Dictionary<int, bool> _istenenDurumlar = new Dictionary<int, bool>
{
    { 1, false }, { 2, false }, { 3, false }, { 4, false },
    { 5, false }, { 6, false }, { 7, false }, { 8, false }
};

        /// <summary>
        /// Requested and reported states use the same keys 1–8. DurumKontrol checks only this
        /// dictionary and then reads both, so the two key sets must stay identical.
        /// </summary>
        private static Dictionary<int, bool> _gercekDurumlar = new Dictionary<int, bool>
{
    { 1, false }, { 2, false }, { 3, false }, { 4, false },
    { 5, false }, { 6, false }, { 7, false }, { 8, false }
};

        [HttpGet("KontrolPanel/PinAc/{pinNo}")]
        public IActionResult PinAc(int pinNo)
        {
            // Any channel outside 1–8 returns 404 and changes nothing. Setting the flag does not
            // contact the device; the flag reaches the device in the next CheckDeviceStatus reply.
            if (_istenenDurumlar.ContainsKey(pinNo))
            {
                _istenenDurumlar[pinNo] = true;
                return Ok(new { mesaj = $"Kanal {pinNo} açma komutu cihaza iletiliyor..." });
            }
            return NotFound();
        }

        [HttpGet("KontrolPanel/PinKapat/{pinNo}")]
        public IActionResult PinKapat(int pinNo)
        {
            if (_istenenDurumlar.ContainsKey(pinNo))
            {
                _istenenDurumlar[pinNo] = false;
                return Ok(new { mesaj = $"Kanal {pinNo} kapatma komutu cihaza iletiliyor..." });
            }
            return NotFound();
        }

        // Toggle butononu güncellemek için cihazdan gelen gerçek durumu sormak
        [HttpGet("KontrolPanel/DurumKontrol/{pinNo}")]
        public IActionResult DurumKontrol(int pinNo)
        {
            // guncelMi turns true only once the device reports what was requested. For example,
            // after PinAc(3) it stays false until a check call arrives whose third value is "1".
            if (_gercekDurumlar.ContainsKey(pinNo))
            {
                bool gercekDurum = _gercekDurumlar[pinNo];
                bool beklenenDurum = _istenenDurumlar[pinNo];

                return Ok(new
                {
                    guncelMi = (gercekDurum == beklenenDurum),
                    gercekDurum = gercekDurum
                });
            }

            return BadRequest();
        }

        // Röle'den gelen Ping isteği
        [HttpGet("/api/device/check")]
        public IActionResult CheckDeviceStatus([FromQuery] string gercekDurum)
        {
            // Any call counts as device contact, even one without a state list, which keeps
            // SensorOku's 30-second check alive.
            _sonCihazBaglantisi = DateTime.Now;
            _sonPaketIcerigi = "Röle Durum Bildirimi (Ping)";

            if (!string.IsNullOrEmpty(gercekDurum))
            {
                // Values are positional. "1,0,1" sets channel 1 on, channel 2 off and channel 3
                // on, and leaves channels 4–8 unchanged. Values after the eighth are ignored, and
                // anything other than exactly "1" counts as off.
                string[] durumlar = gercekDurum.Split(',');

                for (int i = 0; i < durumlar.Length && i < 8; i++)
                {
                    _gercekDurumlar[i + 1] = (durumlar[i] == "1");
                }
            }

            // The device receives the requested states here and is expected to report them back on
            // a later call.
            return Json(new { status = "OK", pinResult = _istenenDurumlar });
        }

        // --- SENSÖR VE WHATSAPP FONKSİYONLARI ---
        private static SensorModel _sonSensorVerisi = new SensorModel();
        private static string _sonSensorGuncelleme = "Veri Bekleniyor...";

        // --- TEST MESAJI ATMA FONKSİYONU ---
        [HttpGet("KontrolPanel/WhatsAppTest")]
        public async Task<IActionResult> WhatsAppTest()
        {
            // TestMesajiGonder does not touch the alarm throttle, so a test never delays a real
            // alert.
            bool basarili = await _sensorKontrolServisi.TestMesajiGonder();

            if (basarili)
            {
                return Ok(new { mesaj = "Test mesajı WhatsApp'a başarıyla iletildi! Lütfen telefonunuzu kontrol edin. ✅" });
            }
            else
            {
                return BadRequest(new { mesaj = "Test mesajı gönderilemedi. UltraMsg Token, InstanceId veya Telefon Numaranızı kontrol edin. ❌" });
            }
        }
        // --- GRAFİK VERİSİ SİSTEMİ ---
        private static Queue<GrafikVerisi> _gecmisVeriler = new Queue<GrafikVerisi>();
        private static readonly object _gecmisKilidi = new object(); // Kuyruk eşzamanlı isteklere karşı bununla kilitlenir

        // -- SON KAYIT ZAMANI TAKİBİ ---
        private static DateTime _sonKayitZamani = DateTime.MinValue;

        /// <summary>
        /// A null body returns 400 and leaves the latest reading unchanged, but it still counts as
        /// device contact, since the timestamp is set first.
        /// </summary>
        [HttpPost("api/device/sensors")]
        public async Task<IActionResult> SensorVerisiAl([FromBody] SensorModel veri)
        {
            _sonCihazBaglantisi = DateTime.Now;
            _sonPaketIcerigi = "Sensör ve Gaz Ölçüm Verisi";

            if (veri != null)
            {
                _sonSensorVerisi = veri;
                _sonSensorGuncelleme = DateTime.Now.ToString("HH:mm:ss");

                // GEÇMİŞE KAYDETME
                DateTime suAn = DateTime.Now;

                // mantığı: Saat dakikayı 5'e tam bölüyorsa (00, 05, 10, 15, 20, 25, 30, 35, 40, 45, 50, 55)
                bool is5DakikalikSaat = (suAn.Minute % 5 == 0);

                // A point is taken only when a packet arrives during a minute divisible by five.
                // If no packet arrives in that minute, that slot has no point.
                if (is5DakikalikSaat)
                {
                    lock (_gecmisKilidi)
                    {
                        // Çift kaydı önlemek için, son Kaydın üzerinden en az 1 dakika geçmiş olmalı
                        // Böylece aynı dakika içinde birden fazla grafik verisi eklenmez
                        if ((suAn - _sonKayitZamani).TotalMinutes >= 1.0)
                        {
                            // With packets at 10:05:10 and 10:05:40, only the first is stored,
                            // because the second is 0.5 minutes later. At one point per five
                            // minutes, the cap of 2016 keeps 7 days (2016 × 5 = 10080 minutes),
                            // dropping the oldest first.
                            _gecmisVeriler.Enqueue(new GrafikVerisi
                            {
                                saat = suAn.ToString("HH:mm"),
                                sicaklik = veri.sicaklik,
                                nem = veri.nem,
                                mq135Yuzde = veri.mq135Yuzde,
                                mq2Yuzde = veri.mq2Yuzde,
                                co2 = veri.co2,
                                nh3 = veri.nh3,
                                voc = veri.voc,
                                co = veri.co,
                                lpg = veri.lpg,
                                duman = veri.duman,
                                dogalgaz = veri.dogalgaz,
                                h2 = veri.h2

                            });
                            while (_gecmisVeriler.Count > 2016) _gecmisVeriler.Dequeue();

                            // KAYIT ZAMANINI GÜNCELLE
                            _sonKayitZamani = suAn;
                        }
                    }
                }

                // WhatsApp Alarm Kontrolü
                await _sensorKontrolServisi.AnomaliKontroluYap(veri);

                // The reply waits for the alarm check, so a slow WhatsApp send delays it.
                return Ok(new { mesaj = "Tüm gaz ve sensör verileri başarıyla alındı." });
            }

            return BadRequest();
        }

        [HttpGet("KontrolPanel/SensorOku")]
        public IActionResult SensorOku()
        {
            // BAĞLANTI KESİLME KONTROLÜ: Son paket 30 saniyeden eskiyse bağlantı yok say
            bool baglantiAktif = (_sonCihazBaglantisi != DateTime.MinValue) &&
                                 ((DateTime.Now - _sonCihazBaglantisi).TotalSeconds <= 30);
            // After a packet at 12:00:00, baglantiDurumu stays true through 12:00:30 and turns
            // false from 12:00:31.
            return Json(new
            {
                sensorData = _sonSensorVerisi,
                guncelleme = _sonSensorGuncelleme,
                rolerDurumu = _gercekDurumlar,
                baglantiDurumu = baglantiAktif,
                sonBaglantiZamani = (_sonCihazBaglantisi == DateTime.MinValue) ? "Bağlantı Yok" : _sonCihazBaglantisi.ToString("dd.MM.yyyy HH:mm:ss"),
                sonPaketIcerigi = _sonPaketIcerigi
            });
        }

        // Frontend grafik verilerini çekmesi için
        [HttpGet("KontrolPanel/GrafikVerisiGetir")]
        public IActionResult GrafikVerisiGetir()
        {
            // ToList copies the queue while the lock is held, so the JSON is written from a
            // snapshot that later enqueues cannot change.
            lock (_gecmisKilidi)
            {
                return Json(_gecmisVeriler.ToList());
            }
        }
    }
}
