/*
 * Shared fixtures for the update tests. One RSA key, made once per test run, signs the manifests.
 * Package writes a 1.2.0 program tree, zips it and hashes each file; Seal records the zip's size
 * and hash in the manifest. Envelope wraps the serialized manifest as a base64 payload plus a
 * signature. Tests call Package first, then call Seal again after changing the zip, and call
 * Envelope to get signed update JSON.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
namespace ThreadsWriter.Updates.Tests {
    // The tests' own signing key and packages: the distributor's key is not ours, so tests pass this key to UpdateCore.Verify.
    static class Kit {
        /// <summary>
        /// A new 2048-bit key each run; PublicKey exports only the public half as XML, which is the
        /// form tests pass to Verify.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static string PublicKey { get { return Key.ToXmlString(false); } }
        /// <summary>
        /// The five files each package holds, in the order tests compare manifests and extracted
        /// files against.
        /// </summary>
        public static readonly string[] Names = { "ThreadsWriter.exe", "ThreadsWriter.exe.config", "UpdaterHelper.exe", "web/index.html", "web/app.js" };
        public static readonly string Updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadsWriter", "updates");
        /// <summary>
        /// A GUID in "N" format is 32 hex digits without hyphens, giving each test its own folder.
        /// </summary>
        public static string Folder(string parent) { var d = Path.Combine(parent, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// xUnit's Assert.Throws matches the exact type Exception, not a subclass; the message is
        /// returned for exact comparison.
        /// </summary>
        public static string Error(Action action) { return Assert.Throws<Exception>(action).Message; }
        // Writes version 1.2.0 of the program files into dir/package, zips them into dir/update.zip and returns their manifest.
        public static UpdateManifest Package(string dir) {
            // Each file holds its own name plus " 1.2.0", so a test can tell which copy ended up
            // where; size and SHA-256 come from the written file.
            var files = Names.Select(n => { var p = Path.Combine(dir, "package", n); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, n + " 1.2.0"); return new UpdateFile { path = n, bytes = new FileInfo(p).Length, sha256 = UpdateCore.Hash(p) }; }).ToArray();
            var zip = Path.Combine(dir, "update.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) foreach (var n in Names) archive.CreateEntryFromFile(Path.Combine(dir, "package", n), n);
            var m = new UpdateManifest { version = "1.2.0", url = UpdateCore.ReleaseUrl("1.2.0", "privilia-update.zip"), files = files };
            Seal(m, zip);
            return m;
        }
        /// <summary>
        /// Must be called again after any change to the zip, or the zip hash check fails before the
        /// check a test is aiming at.
        /// </summary>
        public static void Seal(UpdateManifest m, string zip) { m.bytes = new FileInfo(zip).Length; m.sha256 = UpdateCore.Hash(zip); }
        public static string Envelope(UpdateManifest m) {
            var payload = Encoding.UTF8.GetBytes(UpdateCore.Json.Serialize(m));
            // The signature covers the exact UTF-8 payload bytes, so changing any payload byte
            // breaks it even if the JSON still parses.
            return UpdateCore.Json.Serialize(new UpdateEnvelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(Key.SignData(payload, "SHA256")) });
        }
    }
}
