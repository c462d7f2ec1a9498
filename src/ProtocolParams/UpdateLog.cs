/*
 * Maps a JSON object's "version" and "update_points" keys onto a version string and a list of note
 * lines.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EcuSimulator.ProtocolParams
{
    public class UpdateLog
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("update_points")]
        public List<string> Points { get; set; }
    }
}
