/*
 * JSON shapes for the update manifest read by UpdateService and for the outcome it reports after
 * the app restarts.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalnoLor.Native.Services
{
    public class UpdateInfo
    {
        /// <summary>
        /// UpdateService parses this with Version.TryParse and compares it to the running
        /// assembly's version, so a value that does not parse means no update.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        /// <summary>32-bit build URL.</summary>
        [JsonPropertyName("url_x86")] public string? UrlX86 { get; set; }
        /// <summary>64-bit build URL.</summary>
        [JsonPropertyName("url_x64")] public string? UrlX64 { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }

        /// <summary>Picks the build matching the running process's bitness.</summary>
        [JsonIgnore] public string? Url => Environment.Is64BitProcess ? UrlX64 : UrlX86;
    }

    public class UpdateResult
    {
        /// <summary>
        /// True when the running assembly version is at least the target version recorded before
        /// the restart.
        /// </summary>
        public bool Success { get; set; }
        public string OldVersion { get; set; } = "";
        public string TargetVersion { get; set; } = "";
    }
}
