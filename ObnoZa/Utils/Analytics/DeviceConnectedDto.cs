/*
 * Maps a device's firmware version to the JSON key "firmware-version".
 */
using System.Text.Json.Serialization;

namespace ObnoZa.Utils.Analytics {
    internal class DeviceConnectedDto {
        /// <summary>
        /// Deserializing JSON that lacks this key throws rather than leaving null.
        /// </summary>
        [JsonPropertyName("firmware-version"), JsonRequired]
        public string FirmwareVersion { get; set; }
    }
}
