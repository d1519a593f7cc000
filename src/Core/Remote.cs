/*
 * Fetches from the mods server over one shared HttpClient. Relative names are resolved against the
 * server address. latest.json becomes a Release and the manifest it names becomes a Manifest, both
 * read with web-style JSON options. Downloads go to a .part file and are moved into place only
 * after their SHA-256 matches. Engine uses HashFile to decide which installed files differ from
 * the manifest.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenleNix.Core
{
    // The mods server. FENLENIX_SERVER points the app at another one, such as stubs/ModServer.
    public static class Remote
    {
        private static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Web defaults map camelCase JSON names onto these properties and match names
        /// case-insensitively.
        /// </summary>
        private static readonly JsonSerializerOptions json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private static Uri Address(string relative)
        {
            // The variable is read on every call. The base needs a trailing slash, or a relative
            // name would replace its last path segment instead of being appended.
            return new Uri(new Uri(Environment.GetEnvironmentVariable("FENLENIX_SERVER") ?? "https://mods.example/"), relative);
        }

        public static async Task<Release> FetchLatest()
        {
            return JsonSerializer.Deserialize<Release>(await http.GetStringAsync(Address("latest.json")), json);
        }

        public static async Task<Manifest> FetchManifest(Release release)
        {
            return JsonSerializer.Deserialize<Manifest>(await http.GetStringAsync(Address(release.Manifest)), json);
        }

        // dest is written only once its bytes match sha, so a damaged download never lands.
        public static async Task Download(string file, string sha, string dest)
        {
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
            // ResponseHeadersRead streams the body into the file instead of buffering all of it in
            // memory first.
            using (var response = await http.GetAsync(Address(file), HttpCompletionOption.ResponseHeadersRead))
            {
                // A missing file throws HttpRequestException here, before any .part file exists.
                response.EnsureSuccessStatusCode();
                using (var output = File.Create(part))
                    await response.Content.CopyToAsync(output);
            }
            if (!string.Equals(HashFile(part), sha, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException("The download of " + file + " was damaged. Please try again.");
            }
            // Overwrites an earlier copy at dest; the hash comparison above ignores hex case.
            File.Move(part, dest, true);
        }

        internal static string HashFile(string path)
        {
            using (var stream = File.OpenRead(path))
                return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
    }
}
