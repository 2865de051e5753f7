/*
 * Compares one sensor reading with thresholds and sends a single WhatsApp alert that lists every
 * value out of range, at most once per 15 minutes. Each limit is a settable property with a
 * default. The throttle time is static, so all instances share it until the process restarts. The
 * throttle only advances after a send reports success, so a failed alert is retried on the next
 * out-of-range reading.
 */
using AxonSense.Models;

namespace AxonSense.Services
{
    public class SensorKontrolServisi
    {
        private readonly UltraMsgService _whatsappServisi;

        // --- SENSÖR LİMİTLERİ ---
        public double SicaklikUstLimit { get; set; } = 45.0;
        /// <summary>
        /// This limit has no initializer, so it is 0.0 and any temperature below 0 °C is flagged.
        /// </summary>
        public double SicaklikAltLimit { get; set; }
        public double NemUstLimit { get; set; } = 85.0;
        public double NemAltLimit { get; set; } = 20.0;
        public double CO2Limit { get; set; } = 2500.0;
        public double NH3Limit { get; set; } = 100.0;
        public double VOCLimit { get; set; } = 500.0;
        public double COLimit { get; set; } = 100.0;
        public double LPGLimit { get; set; } = 5000.0;
        public double DumanLimit { get; set; } = 10000.0;
        public double DogalgazLimit { get; set; } = 10000.0;
        public double H2Limit { get; set; } = 1000.0;
        public double MQ135YuzdeLimit { get; set; } = 75.0;
        public double MQ2YuzdeLimit { get; set; } = 50.0;

        // --- BİLDİRİM ZAMANLAYICISI BİLGİLERİ ---
        private readonly string _adminTelefon = "+900000000000"; // Bildirim gitmesini istediğin numara
        /// <summary>
        /// With an alert sent at 10:00, out-of-range readings at 10:14 send nothing, and one at
        /// 10:15 sends again.
        /// </summary>
        private readonly int _beklemeSuresiDakika = 15; // 15 dakikada bir kez bildirim at (Spam yapmasın)

        // Static tutuyoruz ki sunucu restart olmadığı sürece hafıza silinmesin
        private static DateTime _sonMesajZamani = DateTime.MinValue;

        // --- YAPICI METOT (CONSTRUCTOR) ---
        public SensorKontrolServisi(UltraMsgService whatsappServisi)
        {
            _whatsappServisi = whatsappServisi;
        }

        // --- ANOMALİ KONTROL FONKSİYONU ---
        public async Task AnomaliKontroluYap(SensorModel veri)
        {
            // Every check below is a strict comparison, so a value exactly at its limit is not
            // flagged. All failing values are collected so that one message lists them together.
            var tespitEdilenAnomaliler = new List<string>();

            // Nem ve Sıcaklık Kontrolü
            if (veri.sicaklik > SicaklikUstLimit || veri.sicaklik < SicaklikAltLimit)
                tespitEdilenAnomaliler.Add($"Sıcaklık: {veri.sicaklik:F1}°C (Limit: {SicaklikUstLimit})");

            if (veri.nem < NemAltLimit || veri.nem > NemUstLimit)
                tespitEdilenAnomaliler.Add($"Nem: %{veri.nem:F1} (Limit: {NemAltLimit}-{NemUstLimit})");

            // Gaz Sensörleri Kontrolü
            if (veri.co2 > CO2Limit) tespitEdilenAnomaliler.Add($"CO2: {veri.co2:F1} ppm (Sınır: {CO2Limit})");
            if (veri.nh3 > NH3Limit) tespitEdilenAnomaliler.Add($" NH3: {veri.nh3:F1} ppm (Sınır: {NH3Limit})");
            if (veri.voc > VOCLimit) tespitEdilenAnomaliler.Add($"VOC/Alkol: {veri.voc:F1} ppm (Sınır: {VOCLimit})");
            if (veri.co > COLimit) tespitEdilenAnomaliler.Add($"CO: {veri.co:F1} ppm (Sınır: {COLimit})");
            if (veri.lpg > LPGLimit) tespitEdilenAnomaliler.Add($"LPG: {veri.lpg:F1} ppm (Sınır: {LPGLimit})");
            if (veri.duman > DumanLimit) tespitEdilenAnomaliler.Add($"Duman: {veri.duman:F1} ppm (Sınır: {DumanLimit})");
            if (veri.dogalgaz > DogalgazLimit) tespitEdilenAnomaliler.Add($"Doğalgaz: {veri.dogalgaz:F1} ppm (Sınır: {DogalgazLimit})");
            if (veri.h2 > H2Limit) tespitEdilenAnomaliler.Add($"H2: {veri.h2:F1} ppm (Sınır: {H2Limit})");
            if (veri.mq135Yuzde > MQ135YuzdeLimit) tespitEdilenAnomaliler.Add($"Hava Temizlik: %{veri.mq135Yuzde:F1} (Sınır: %{MQ135YuzdeLimit})");
            if (veri.mq2Yuzde > MQ2YuzdeLimit) tespitEdilenAnomaliler.Add($"Gaz/Duman: %{veri.mq2Yuzde:F1} (Sınır: %{MQ2YuzdeLimit})");

            // Eğer herhangi bir limit aşılmışsa
            if (tespitEdilenAnomaliler.Count > 0)
            {
                // _sonMesajZamani starts at MinValue, so the first out-of-range reading after
                // startup always sends.
                TimeSpan gecenSure = DateTime.Now - _sonMesajZamani;

                // Eğer son mesajdan itibaren aradan ayarlanan süre (15 dk) geçtiyse yeni mesaj gönder
                if (gecenSure.TotalMinutes >= _beklemeSuresiDakika)
                {
                    string uyariMesaji = "*AxonSense*\n\n" +
                                         "Aşağıdaki değerler güvenli aralığın dışına çıktı:\n\n" +
                                         string.Join("\n", tespitEdilenAnomaliler) +
                                         "\n\nLütfen sistemi kontrol edin.";

                    // Only a true result here restarts the 15-minute wait; a false result lets the
                    // next reading try again.
                    bool gonderimDurumu = await _whatsappServisi.MesajGonder(_adminTelefon, uyariMesaji);
                    if (gonderimDurumu)
                    {
                        _sonMesajZamani = DateTime.Now; // Saati sıfırla, başarıyla gittiğinde
                    }
                }
            }
        }

        // --- TEST MESAJI FONKSİYONU ---
        public async Task<bool> TestMesajiGonder()
        {
            string mesaj = "*AxonSense*\n\n" +
                           "WhatsApp entegrasyonu aktif";

            // Uses the same number and sender as the alerts but leaves _sonMesajZamani unchanged.
            return await _whatsappServisi.MesajGonder(_adminTelefon, mesaj);
        }
    }
}
