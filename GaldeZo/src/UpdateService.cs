/*
 * Finds and fetches application updates over HTTPS. Check reads a JSON manifest of at most 64 KiB
 * from the fixed feed, and Parse validates its version, URL and hash format; IsNewer compares that
 * version with the running assembly's. Download streams the installer to a randomly named .part
 * file and checks its SHA-256 against the manifest, and only then renames it to .exe and returns
 * that path. Every request goes through Open, which follows redirects by hand so that each hop
 * must also be HTTPS.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GaldeZo
{
    /// <summary>
    /// Missing version, url or sha256 keys make deserialization throw, while notes is optional.
    /// </summary>
    [DataContract]
    public class UpdateManifest
    {
        [DataMember(Name = "version", IsRequired = true)] public string Version;
        [DataMember(Name = "url", IsRequired = true)] public string Url;
        [DataMember(Name = "sha256", IsRequired = true)] public string Sha256;
        [DataMember(Name = "notes")] public string Notes;
    }

    public static class UpdateService
    {
        public const string Feed = "https://github.com/example-owner/galdezo/releases/latest/download/latest.json";
        public static Version ParseVersion(string value)
        {
            Version v; if (!Version.TryParse(value, out v) || v.Major < 0) throw new InvalidDataException("업데이트 버전 정보가 올바르지 않아요.");
            // Absent build and revision parts read as -1 and become 0, so 1.2 compares equal to
            // 1.2.0.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
        public static bool IsNewer(UpdateManifest manifest)
        {
            return ParseVersion(manifest.Version) > ParseVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }
        public static UpdateManifest Parse(Stream stream)
        {
            var serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
            var manifest = serializer.ReadObject(stream) as UpdateManifest;
            if (manifest == null) throw new InvalidDataException("업데이트 정보가 비어 있어요.");
            // Both are called only for their exceptions, and the parsed values are dropped.
            ParseVersion(manifest.Version); SecureUri(manifest.Url);
            // Requires exactly 64 hex digits; \A and \z reject even a trailing newline.
            if (manifest.Sha256 == null || !Regex.IsMatch(manifest.Sha256, "\\A[0-9a-fA-F]{64}\\z")) throw new InvalidDataException("업데이트 검증 정보가 올바르지 않아요.");
            return manifest;
        }
        static Uri SecureUri(string value)
        {
            Uri uri;
            // Relative addresses, non-https addresses and addresses carrying user info are all
            // refused.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0) throw new InvalidDataException("보안 연결이 아닌 업데이트 주소를 거부했어요.");
            return uri;
        }
        static HttpWebResponse Open(string address, CancellationToken token)
        {
            Uri current = SecureUri(address);
            // At most six requests are made, so up to five redirects are followed before giving
            // up.
            for (int redirects = 0; redirects < 6; redirects++)
            {
                token.ThrowIfCancellationRequested();
                var request = (HttpWebRequest)WebRequest.Create(current);
                // Automatic redirects are off so that each Location passes SecureUri, and both
                // timeouts are 30 seconds.
                request.AllowAutoRedirect = false; request.UserAgent = "Galdezo/1.2.0"; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                HttpWebResponse response;
                // Cancellation aborts a pending request, and the registration ends once the
                // response arrives.
                using (token.Register(request.Abort)) response = (HttpWebResponse)request.GetResponse();
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400)
                {
                    string location = response.Headers["Location"]; response.Dispose();
                    // A relative Location resolves against the current address.
                    current = SecureUri(new Uri(current, location).AbsoluteUri);
                    continue;
                }
                if (status != 200) { response.Dispose(); throw new IOException("업데이트 서버 응답을 확인하지 못했어요."); }
                return response;
            }
            throw new IOException("업데이트 주소가 너무 여러 번 이동했어요.");
        }
        public static Task<UpdateManifest> Check()
        {
            return Task.Run(() =>
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var response = Open(Feed, CancellationToken.None))
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    byte[] bytes = new byte[4096]; int read;
                    while ((read = stream.Read(bytes, 0, bytes.Length)) > 0)
                    {
                        // The check runs before each write, so a body over 65536 bytes throws
                        // without being buffered whole.
                        if (memory.Length + read > 65536) throw new InvalidDataException("업데이트 정보가 너무 커요.");
                        memory.Write(bytes, 0, read);
                    }
                    memory.Position = 0;
                    return Parse(memory);
                }
            });
        }
        public static Task<string> Download(UpdateManifest m, Action<long, long> progress, CancellationToken token)
        {
            return Task.Run(() =>
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldeZo", "Updates");
                Directory.CreateDirectory(directory);
                string partial = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part");
                // A file with the .exe name exists only after verification, through the move.
                string file = Path.ChangeExtension(partial, ".exe");
                try
                {
                    using (var response = Open(m.Url, token))
                    using (var stream = response.GetResponseStream())
                    using (var output = File.Create(partial))
                    {
                        // A declared length over 512 MiB fails before any reading. An unknown
                        // length is -1, and then only the running total check applies.
                        if (response.ContentLength > 512L * 1024 * 1024) throw new IOException("업데이트 설치 파일이 허용 크기를 넘었어요.");
                        var buffer = new byte[65536]; long total = 0; int read; var report = System.Diagnostics.Stopwatch.StartNew();
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested(); total += read;
                            if (total > 512L * 1024 * 1024) throw new IOException("업데이트 설치 파일이 너무 커요.");
                            output.Write(buffer, 0, read);
                            // Reports at most every 250 ms, with -1 as the total when the length
                            // is unknown; no final report follows the loop.
                            if (report.ElapsedMilliseconds >= 250) { progress(total, response.ContentLength); report.Restart(); }
                        }
                        // Catches a body cut short when the length was declared.
                        if (response.ContentLength >= 0 && total != response.ContentLength) throw new IOException("업데이트 다운로드가 완료되지 않았어요.");
                    }
                    token.ThrowIfCancellationRequested();
                    // On a hash mismatch, verification throws before the move, and the finally
                    // block then deletes the .part file; after a successful move, nothing remains
                    // at that name.
                    VerifyInstaller(partial, m.Sha256); File.Move(partial, file); return file;
                }
                finally { if (File.Exists(partial)) File.Delete(partial); }
            });
        }
        public static string Hash(string path)
        {
            // Returns lowercase hex without dashes.
            using (var sha = SHA256.Create()) using (var f = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        public static void VerifyInstaller(string path, string expected)
        {
            // The comparison ignores case because the manifest may give uppercase hex.
            if (!string.Equals(Hash(path), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("파일 검증에 실패했어요. 설치하지 않습니다. 다시 다운로드해 주세요.");
        }
    }
}
