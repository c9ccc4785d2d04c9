/*
 * Verifies, unpacks and installs a signed program update. Verify checks an RSA signature over a
 * JSON manifest, and Validate limits its shape. Extract checks the downloaded zip against that
 * manifest and unpacks it into a fresh folder. Apply backs up the installed files, installs the
 * staged ones and rolls them back if any step fails; Restore later undoes a completed Apply from
 * the same backup. Manifest paths are resolved through Child, and Write and InstallFile commit
 * through a temporary sibling file and CommitLocal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace ThreadsWriter.Updates {
    /// <summary>
    /// Both fields are base64 text: payload holds the manifest JSON bytes exactly as signed, and
    /// signature holds the signature over those bytes.
    /// </summary>
    public sealed class UpdateEnvelope { public string payload = "", signature = ""; }
    /// <summary>
    /// path is a forward-slash relative name, sha256 is 64 hex digits and bytes is the exact
    /// expected length.
    /// </summary>
    public sealed class UpdateFile { public string path = "", sha256 = ""; public long bytes; }
    public sealed class UpdateManifest { public int schema = 1; public string version = "", url = "", sha256 = "", notes = ""; public long bytes; public UpdateFile[] files = new UpdateFile[0]; }
    /// <summary>
    /// An empty oldExeHash means the install folder is expected to have no main executable yet;
    /// parentStarted is compared against a round-trip ("o") UTC time string.
    /// </summary>
    public sealed class UpdateRequest { public int parentPid; public bool verifyOnly; public string installDir = "", oldExeHash = "", parentStarted = ""; }
    public sealed class UpdateReceipt { public string status = "", version = "", message = "", at = ""; }
    public static class UpdateCore {
        /// <summary>
        /// This length cap matches the 262144-byte envelope limit that Verify checks before
        /// parsing.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
        /// <summary>
        /// These limits are 64 MiB for the zip or any single file, and 256 MiB for the declared
        /// total of all files.
        /// </summary>
        public const long MaxZip = 64L * 1024 * 1024, MaxExpanded = 256L * 1024 * 1024;
        /// <summary>
        /// Returns 64 uppercase hex digits with the dashes removed; comparisons against manifest
        /// hashes therefore ignore case.
        /// </summary>
        public static string Hash(string file) {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Moves source onto target and leaves target's content equal to source's hash, or throws.
        /// The retry and fallback paths below handle locked files and volumes where replacing is
        /// refused.
        /// </summary>
        static void CommitLocal(string source, string target) {
            var expected = Hash(source);
            for (var attempt = 0; ; attempt++) {
                try {
                    // File.Replace is used when target already exists, and a plain move is used
                    // when it does not.
                    if (File.Exists(target)) replaceOperation(source, target); else File.Move(source, target);
                    break;
                } catch (IOException ex) {
                    // If the operation threw but target already holds the expected content, the
                    // commit is counted as done.
                    if (File.Exists(target) && Hash(target) == expected) break;
                    var code = ex.HResult & 0xffff;
                    // Sharing and lock codes are retried five times with growing sleeps of 100,
                    // 200, 300, 400 and 500 ms (1.5 s in total); the sixth failure falls through
                    // and throws.
                    if ((code == 32 || code == 33) && attempt < 5) {
                        System.Threading.Thread.Sleep(100 * (attempt + 1));
                        continue;
                    }
                    // For these codes the method copies instead of moving. source is left in
                    // place, so the callers' finally blocks delete it.
                    if (new[] { 1, 17, 50, 1175, 1176, 1177 }.Contains(code) && File.Exists(source)) {
                        File.Copy(source, target, true);
                        // The copy is flushed to disk before hashing, so the check reads what was
                        // persisted.
                        using (var flush = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.Read)) flush.Flush(true);
                        if (Hash(target) != expected) throw new IOException("교체한 파일의 검증에 실패했어요: " + Path.GetFileName(target));
                        break;
                    }
                    throw new IOException("프로그램 파일 교체 실패: " + Path.GetFileName(target) + " (Windows " + code + "). " + ex.Message, ex);
                }
            }
        }
        /// <summary>
        /// Writes to a uniquely named temporary file in the same folder and commits it, so readers
        /// see either the old text or the complete new text. UTF8Encoding(false) writes no
        /// byte-order mark.
        /// </summary>
        public static void Write(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(tmp, text, new UTF8Encoding(false)); CommitLocal(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Copies to a ".new" sibling next to target first so the final commit happens within one
        /// folder. The copy is hash-checked against source before target is touched.
        /// </summary>
        public static void InstallFile(string source, string target) {
            var tmp = target + "." + Guid.NewGuid().ToString("N") + ".new";
            try {
                File.Copy(source, tmp, false);
                if (Hash(tmp) != Hash(source)) throw new IOException("설치 준비 파일 검증 실패: " + Path.GetFileName(target));
                CommitLocal(tmp, target);
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// A null value is treated as empty and fails; either letter case passes.
        /// </summary>
        public static bool IsHash(string text) { return Regex.IsMatch(text ?? "", "^[A-Fa-f0-9]{64}$"); }
        public static Version VersionOf(string text) {
            Version v;
            if (!Regex.IsMatch(text ?? "", @"^1\.\d{1,5}(?:\.\d{1,5})?$") || !Version.TryParse(text, out v)) throw new Exception("업데이트 버전 형식이 올바르지 않아요.");
            return v;
        }
        public static string ReleaseUrl(string version, string filename) {
            // Validating first means only a well-formed version can be placed into the URL.
            // Validate then requires the manifest url to equal this exact string.
            VersionOf(version);
            return "https://release-mirror.example/releases/" + version + "/" + filename;
        }
        public static void SafeRelative(string name) {
            // Rejects backslashes, colons, a leading slash, empty, "." or ".." segments (so "web/"
            // and "a//b" fail), segments ending in a dot or space, control characters and reserved
            // device names. The device-name check also catches them with an extension: "NUL.txt"
            // fails, but "CONSOLE.js" passes.
            if (string.IsNullOrEmpty(name) || name.Length > 180 || name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || name.Split('/').Any(x => x == "" || x == "." || x == ".." || x.EndsWith(".") || x.EndsWith(" ") || x.Any(c => c < 32) || Regex.IsMatch(x, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase))) throw new Exception("허용되지 않은 업데이트 파일 경로예요.");
            var programFolders = new[] { "web/", "third-party/", "예시/" };
            var programFiles = new[] { "ThreadsWriter.exe", "ThreadsWriter.exe.config", "UpdaterHelper.exe", "UpdaterHelper.exe.config", "aside-product.js", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "사용안내.md", "처음사용하기.txt", "텔레그램 사용안내.md", "업데이트 사용안내.md" };
            // The allow-list matches with ordinal, case-sensitive comparison, so
            // "threadswriter.exe" is rejected even though the file system would treat it as the
            // same file.
            if (!programFiles.Contains(name) && !programFolders.Any(r => name.StartsWith(r, StringComparison.Ordinal))) throw new Exception("프로그램 파일 외에는 업데이트로 덮어쓸 수 없어요: " + name);
        }
        public static void NoLinks(string path) {
            // Walks from the full path up to the drive root and throws if any existing element is
            // a reparse point. Elements that do not exist yet are skipped.
            for (var p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) if ((Directory.Exists(p) || File.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new Exception("연결된 폴더에는 업데이트할 수 없어요.");
        }
        public static string Child(string root, string relative) {
            SafeRelative(relative);
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops sibling prefixes from passing: with root C:\app, the
            // path C:\app2\x is rejected.
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("업데이트 폴더 밖 경로예요.");
            NoLinks(full);
            return full;
        }
        /// <summary>
        /// The signature is checked over the raw payload bytes before any manifest JSON is parsed.
        /// When publicKey is null, the built-in XML key is used.
        /// </summary>
        public static UpdateManifest Verify(string envelope, string publicKey = null) {
            if (envelope == null || Encoding.UTF8.GetByteCount(envelope) > 262144) throw new Exception("업데이트 정보가 너무 커요.");
            var e = Json.Deserialize<UpdateEnvelope>(envelope);
            byte[] payload, signature;
            try { payload = Convert.FromBase64String(e.payload); signature = Convert.FromBase64String(e.signature); }
            catch { throw new Exception("업데이트 서명 형식이 올바르지 않아요."); }
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey ?? "<RSAKeyValue><Modulus>0/qrA6UwhyX2BreyGOLYjsCUb+nz3haEGVbIE0LQmgyQIWvZqE6cDGCEL7yZZNJQZolKV7DPhvx416UfxLfrP8zXw6MaDmj9HIPyFotNj/0+od1fKSQaG5uQsDVb/RjpMssOkK9qXXP0yV2QBzrojiau/gwL5IefTNLesGGYnmkRxTelj5SWskPA3JJbs+Z25zvIE6CaUpqQOsOtPyIXcMr4YNPmnBorP+S+lS7MSvqr2OfxGaDYK01X1PykLR3Zr+zFrCUsg3ZHJpFonKsEklWDbHyHszStG0xZHyRx+/UaQJPt3N0T09dplVS91lqxcCPPWM2aSqFNrQK5Dh3sz2kDLBou8hpfK2GXi56XJXEytZgg5/fOqSTrD9qx4fcApsVP8FXsIkbALiZuK1912paLxyiKDjHPS+oRUzsyv3fHvDkQZeTOK/L0h+k/LvZAjP/3SljToHwd2q6flPIVT3uWvfpp5yiSe00JJFW6D+bmsE8KjsgjITvya5e3FNXB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // This uses RSA PKCS#1 v1.5 verification with SHA-256 over the payload bytes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("배포자 서명이 일치하지 않아 업데이트를 중단했어요.");
            }
            var m = Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(payload));
            Validate(m);
            return m;
        }
        /// <summary>
        /// Any rule failure throws. Extract, Apply and Restore each call this again, so a manifest
        /// built elsewhere cannot bypass the rules.
        /// </summary>
        public static void Validate(UpdateManifest m) {
            // The manifest needs schema 1, a url matching ReleaseUrl for its version, a hex zip
            // hash, a zip size of 1 byte to 64 MiB, at most 6000 characters of notes, and 5–250
            // file entries.
            if (m == null || m.schema != 1 || m.url != ReleaseUrl(m.version, "privilia-update.zip") || !IsHash(m.sha256) || m.bytes < 1 || m.bytes > MaxZip || m.notes == null || m.notes.Length > 6000 || m.files == null || m.files.Length < 5 || m.files.Length > 250) throw new Exception("업데이트 정보가 올바르지 않아요.");
            long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The duplicate check ignores case because two paths differing only in case would name
            // the same Windows file.
            foreach (var f in m.files) { if (f == null) throw new Exception("파일 정보 누락"); SafeRelative(f.path); if (!names.Add(f.path) || !IsHash(f.sha256) || f.bytes < 0 || f.bytes > MaxZip) throw new Exception("업데이트 파일 정보가 올바르지 않아요."); total += f.bytes; }
            // The required-file lookup goes through the case-insensitive set, so it is
            // case-insensitive too.
            if (total > MaxExpanded || !new[] { "ThreadsWriter.exe", "ThreadsWriter.exe.config", "UpdaterHelper.exe", "web/index.html" }.All(names.Contains)) throw new Exception("필수 프로그램 파일이 없어요.");
        }
        public static void Extract(string zip, string destination, UpdateManifest m) {
            Validate(m); NoLinks(zip); NoLinks(destination);
            var info = new FileInfo(zip); if (info.Length != m.bytes || !Hash(zip).Equals(m.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("다운로드 파일 검증에 실패했어요.");
            // The destination must be new or empty; together with CreateNew below, this ensures no
            // leftover file survives into the staged set.
            if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new Exception("새 준비 폴더가 필요해요.");
            using (var archive = ZipFile.OpenRead(zip)) {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // This first pass only checks the entries and writes nothing, so a mismatching
                // archive leaves the destination untouched.
                foreach (var e in archive.Entries) {
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) throw new Exception("배포 ZIP에는 파일만 포함해야 해요.");
                    SafeRelative(e.FullName); var item = m.files.SingleOrDefault(x => x.path == e.FullName);
                    // Bits 16 and above hold Unix-style mode bits; a file-type value of 0xA000
                    // marks a symbolic link, and such entries are refused.
                    var mode = (e.ExternalAttributes >> 16) & 0xF000;
                    if (item == null || !names.Add(e.FullName) || e.Length != item.bytes || mode == 0xA000 || (e.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0) throw new Exception("ZIP 파일 목록이 서명 정보와 달라요.");
                }
                // Every entry matched a distinct manifest path, so an equal count means each
                // manifest file appears exactly once.
                if (names.Count != m.files.Length) throw new Exception("업데이트 파일이 누락됐어요.");
                Directory.CreateDirectory(destination);
                foreach (var e in archive.Entries) {
                    var target = Child(destination, e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // CreateNew fails rather than overwrite, which also guards against two entries
                    // resolving to one path.
                    using (var input = e.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[81920]; long total = 0; int read;
                        // Reading stops once the actual data exceeds the entry's declared size.
                        // VerifyFiles afterwards enforces the exact length and hash.
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { total += read; if (total > e.Length) throw new Exception("ZIP 크기 초과"); output.Write(buffer, 0, read); }
                    }
                }
            }
            VerifyFiles(destination, m);
        }
        /// <summary>
        /// Each manifest file must exist under root with the exact byte length and hash. Paths
        /// still pass through Child, so a link placed in the tree also fails.
        /// </summary>
        public static void VerifyFiles(string root, UpdateManifest m) {
            foreach (var f in m.files) { var p = Child(root, f.path); var info = new FileInfo(p); if (!File.Exists(p) || info.Length != f.bytes || !Hash(p).Equals(f.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("프로그램 파일 검증에 실패했어요: " + f.path); }
        }
        /// <summary>
        /// Used by CommitLocal when the target already exists. No backup file is made, because
        /// Apply keeps its own copies.
        /// </summary>
        static Action<string, string> replaceOperation = delegate(string source, string target) { File.Replace(source, target, null); };
        /// <summary>
        /// The staged files must verify before anything changes. afterReplace is called after each
        /// file is installed.
        /// </summary>
        public static void Apply(string staged, string install, string backup, UpdateManifest m, Action<string> afterReplace = null) {
            Validate(m); NoLinks(install); NoLinks(backup); VerifyFiles(staged, m);
            string i = Path.GetFullPath(install).TrimEnd('\\'), s = Path.GetFullPath(staged).TrimEnd('\\'), b = Path.GetFullPath(backup).TrimEnd('\\');
            // None of the three folders may equal or contain another: with install C:\app, a
            // staged folder at C:\app\pkg or a backup at C:\ is rejected.
            if (i == s || i == b || s.StartsWith(i + "\\", StringComparison.OrdinalIgnoreCase) || b.StartsWith(i + "\\", StringComparison.OrdinalIgnoreCase) || i.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase) || i.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase)) throw new Exception("업데이트 준비 폴더가 설치 폴더와 겹쳐요.");
            if (Directory.Exists(backup) && Directory.EnumerateFileSystemEntries(backup).Any()) throw new Exception("새 복구 폴더가 필요해요.");
            // Every target and backup path is resolved up front, so a bad path throws before any
            // file is touched.
            foreach (var f in m.files) { Child(install, f.path); Child(backup, f.path); }
            Directory.CreateDirectory(install); Directory.CreateDirectory(backup);
            var replaced = new List<UpdateFile>(); var old = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                // Only files that already exist are copied to the backup and recorded in old.
                // Copying with overwrite off relies on the backup folder starting empty.
                foreach (var f in m.files) { var target = Child(install, f.path); var save = Child(backup, f.path); if (File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(save)); File.Copy(target, save, false); old.Add(f.path); } }
                // The list is written before any replacement, so Restore can tell files to copy
                // back from new files to delete.
                Write(Path.Combine(backup, "old-files.json"), Json.Serialize(old.ToArray()));
                // Each file is added to replaced before it is installed, so a failure partway
                // through one file is still rolled back.
                foreach (var f in m.files) { var target = Child(install, f.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); replaced.Add(f); InstallFile(Child(staged, f.path), target); if (afterReplace != null) afterReplace(f.path); }
                VerifyFiles(install, m);
            } catch (Exception err) {
                var rollbackErrors = new List<string>();
                // Rollback runs newest first: a file that existed before is copied back from the
                // backup, and a newly added file is deleted. Each failure is collected rather than
                // thrown.
                foreach (var f in replaced.AsEnumerable().Reverse()) {
                    try { var target = Child(install, f.path); if (old.Contains(f.path)) File.Copy(Child(backup, f.path), target, true); else if (File.Exists(target)) File.Delete(target); }
                    catch (Exception rollbackError) { rollbackErrors.Add(rollbackError.Message); }
                }
                // If any rollback step failed, the message names the backup folder so the files
                // can be restored by hand.
                if (rollbackErrors.Count > 0) throw new Exception("업데이트 실패 · 일부 프로그램 파일 수동 복구 필요. 복구 폴더: " + backup + " · " + err.Message);
                throw new Exception("업데이트 실패 · 이전 프로그램으로 복구했어요. " + err.Message, err);
            }
        }
        /// <summary>
        /// Reverses a completed Apply using the backup folder and old-files.json. The first error
        /// stops it, unlike Apply's rollback.
        /// </summary>
        public static void Restore(string install, string backup, UpdateManifest m) {
            Validate(m); NoLinks(install); NoLinks(backup);
            var old = Json.Deserialize<string[]>(File.ReadAllText(Path.Combine(backup, "old-files.json")));
            // Every listed name must be a manifest path (ordinal match), so the list cannot reach
            // files outside the update.
            if (old == null || old.Any(x => !m.files.Any(f => f.path == x))) throw new Exception("복구 목록 형식 오류");
            foreach (var f in m.files) { var target = Child(install, f.path); if (old.Contains(f.path)) File.Copy(Child(backup, f.path), target, true); else if (File.Exists(target)) File.Delete(target); }
        }
    }
}
