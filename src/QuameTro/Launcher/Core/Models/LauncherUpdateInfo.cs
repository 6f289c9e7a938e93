/*
 * Maps the update endpoint's JSON fields version, download_url and sha256. Fields missing from the
 * JSON keep the defaults set here.
 */
using System;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuameTro.Launcher.Core.Models
{
    public class LauncherUpdateInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0.4";

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonProperty("sha256")]
        public string Sha256 { get; set; } = string.Empty;
    }
}
