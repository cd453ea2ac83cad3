/*
 * Fetches a JSON manifest, compares its version with the running assembly's, and on request
 * downloads and starts the installer the manifest names. CheckAsync returns an UpdateCheckResult
 * carrying both the comparison and the parsed manifest, and StartUpdater takes that manifest, so a
 * check comes before a start. The manifest URL, fixed per instance, is the only state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace QuickLaunch.Services
{
    /// <summary>
    /// Reads the update manifest, a JSON object with version, releaseNotes and downloadUrl, and
    /// starts the downloaded installer. Failures throw; the caller decides what to do with them.
    /// </summary>
    internal sealed class UpdateService
    {
        private readonly string manifestUrl;

        public UpdateService(string manifestUrl)
        {
            this.manifestUrl = manifestUrl;
        }

        public async Task<UpdateCheckResult> CheckAsync()
        {
            string json;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                json = await client.DownloadStringTaskAsync(manifestUrl);
            }

            UpdateManifest manifest;
            // DataContractJsonSerializer reads from a stream, so the downloaded text is turned
            // back into UTF-8 bytes.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                manifest = (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(stream);
            }

            Version running = typeof(UpdateService).Assembly.GetName().Version;
            return new UpdateCheckResult(Normalize(Version.Parse(manifest.Version)) > Normalize(running), manifest);
        }

        /// <summary>Downloads the installer to the temp folder under its own file name and starts it.</summary>
        public void StartUpdater(UpdateManifest manifest)
        {
            var downloadUri = new Uri(manifest.DownloadUrl);
            string installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(downloadUri.LocalPath));
            using (var client = new WebClient())
            {
                client.DownloadFile(downloadUri, installerPath);
            }

            // UseShellExecute hands the file to the shell, so it is opened by its file type and
            // not only as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            });
        }

        /// <summary>"1.2" and "1.2.0.0" are the same version.</summary>
        private static Version Normalize(Version version)
        {
            // Version sets an unspecified build or revision to -1, which sorts below 0; clamping
            // both to 0 makes 1.2 compare equal to 1.2.0.0.
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }

    internal sealed class UpdateCheckResult
    {
        public UpdateCheckResult(bool updateAvailable, UpdateManifest manifest)
        {
            UpdateAvailable = updateAvailable;
            Manifest = manifest;
        }

        public bool UpdateAvailable { get; }
        public UpdateManifest Manifest { get; }
    }

    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "releaseNotes")]
        public string ReleaseNotes { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; }
    }
}
