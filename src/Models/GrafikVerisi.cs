/*
 * Holds one chart point in the controller's history: the sensor packet's values without the raw MQ
 * counts, plus saat, the HH:mm time the point was stored.
 */
namespace AxonSense.Models
{
    public class GrafikVerisi
    {
        public string? saat { get; set; }
        public float sicaklik { get; set; }
        public float nem { get; set; }
        public float mq135Yuzde { get; set; }
        public float mq2Yuzde { get; set; }

        public float co2 { get; set; }
        public float nh3 { get; set; }
        public float voc { get; set; }
        public float co { get; set; }
        public float lpg { get; set; }
        public float duman { get; set; }
        public float dogalgaz { get; set; }
        public float h2 { get; set; }
    }
}
