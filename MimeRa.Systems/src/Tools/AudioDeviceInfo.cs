/*
 * Plain data holders that describe one audio output device and the per-application sessions on it.
 * They carry no logic, so whatever fills them sets every value. Strings start empty, DriverVersion
 * starts as "Unknown", and both collections start empty so readers can enumerate them without null
 * checks.
 */
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace MimeRa.Systems.Tools
{
    public class AudioDeviceInfo
    {
        // Basic info
        public string Name { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string DefaultRole { get; set; } = string.Empty;

        // Hardware summary info
        public string DeviceType { get; set; } = string.Empty;
        public string DriverVersion { get; set; } = "Unknown";
        /// <summary>
        /// Nullable so a device whose volume or mute state could not be read stays distinct from
        /// one at zero volume or unmuted.
        /// </summary>
        public float? MasterVolume { get; set; }
        public bool? IsMuted { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public int BitDepth { get; set; }
        public List<AudioSessionInfo> Sessions { get; set; } = new List<AudioSessionInfo>();
        public string DefaultFormat { get; set; } = string.Empty;
        public Dictionary<string, string> Enhancements { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }
    public class AudioSessionInfo
    {
        public string DisplayName { get; set; }
        public int? ProcessId { get; set; }
        public float? Volume { get; set; }
        public bool? IsMuted { get; set; }
    }
}
