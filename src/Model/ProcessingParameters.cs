/*
 * JSON-mapped processing settings keyed by short property names. SetParameters takes loadMax and
 * loadScaling as int, so these double values need an explicit conversion before being passed
 * there.
 */
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public class ProcessingParameters
    {
        [JsonProperty("shift")]
        public double Shift { get; set; }
        [JsonProperty("scaling")]
        public double Scaling { get; set; }
        [JsonProperty("moria")]
        public double Moria { get; set; }
        [JsonProperty("eq")]
        public int Equinox { get; set; }
        [JsonProperty("format")]
        public string Format { get; set; }
        [JsonProperty("lscale")]
        public double LoadScaling { get; set; }
        [JsonProperty("lmax")]
        public double LoadMax { get; set; }
    }
}
