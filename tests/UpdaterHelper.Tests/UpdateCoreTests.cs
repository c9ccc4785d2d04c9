/*
 * Tests UpdateCore's steps directly on files in a private temp folder: signature verification,
 * manifest rules, path and version checks, extraction, applying with backup and rollback,
 * restoring, and whole-file writes. Each test starts from Kit.Package, so dir holds package/,
 * update.zip and the matching manifest, and Dispose deletes dir. Error messages are compared
 * exactly or by prefix, so a message changed in UpdateCore has to change here too.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
namespace ThreadsWriter.Updates.Tests {
    public class UpdateCoreTests : IDisposable {
        readonly string dir = Kit.Folder(Path.GetTempPath());
        public void Dispose() { Directory.Delete(dir, true); }
        static string P(params string[] parts) { return Path.Combine(parts); }

        [Fact]
        public void VerifyTakesOnlyWhatTheKeySigned() {
            var m = Kit.Package(dir);
            var signed = Kit.Envelope(m); var envelope = UpdateCore.Json.Deserialize<UpdateEnvelope>(signed);
            // With the matching public key, Verify returns the manifest decoded from the payload.
            var back = UpdateCore.Verify(signed, Kit.PublicKey);
            Assert.Equal("1.2.0", back.version);
            Assert.Equal(Kit.Names, back.files.Select(f => f.path));
            // Flipping the low bit of byte 20 alters the payload while leaving the base64 valid
            // and the signature untouched, so only the signature check can reject it.
            var payload = Convert.FromBase64String(envelope.payload); payload[20] ^= 1;
            var changed = new UpdateEnvelope { payload = Convert.ToBase64String(payload), signature = envelope.signature };
            Assert.Equal("배포자 서명이 일치하지 않아 업데이트를 중단했어요.", Kit.Error(() => UpdateCore.Verify(UpdateCore.Json.Serialize(changed), Kit.PublicKey)));
            // A signature that is not base64 gets a separate format message, not the mismatch
            // message.
            envelope.signature = "서명 아님";
            Assert.Equal("업데이트 서명 형식이 올바르지 않아요.", Kit.Error(() => UpdateCore.Verify(UpdateCore.Json.Serialize(envelope), Kit.PublicKey)));
        }

        [Fact]
        public void RulesRefuseMissingFilesOtherUrlsUnsafePathsAndVersions() {
            var m = Kit.Package(dir);
            var index = m.files.Single(f => f.path == "web/index.html");
            // Renaming one required file keeps the count at five but still fails, so Validate
            // looks for the required names.
            index.path = "web/main.html";
            Assert.Equal("필수 프로그램 파일이 없어요.", Kit.Error(() => UpdateCore.Validate(m)));
            // The path is put back first so only the URL is wrong; a URL not built by ReleaseUrl
            // gives the general invalid-information message.
            index.path = "web/index.html"; m.url = "https://elsewhere.example/privilia-update.zip";
            Assert.Equal("업데이트 정보가 올바르지 않아요.", Kit.Error(() => UpdateCore.Validate(m)));
            // A parent step, a backslash and a reserved device name are all refused with the same
            // message.
            foreach (var name in new[] { "../x", "a\\b", "CON.txt" }) Assert.Equal("허용되지 않은 업데이트 파일 경로예요.", Kit.Error(() => UpdateCore.SafeRelative(name)));
            Assert.StartsWith("프로그램 파일 외에는", Kit.Error(() => UpdateCore.SafeRelative("other.dll")));
            UpdateCore.SafeRelative("web/app.js");
            // A two-part version is refused; Package uses the three-part "1.2.0".
            Assert.Equal("업데이트 버전 형식이 올바르지 않아요.", Kit.Error(() => UpdateCore.VersionOf("2.0")));
        }

        [Fact]
        public void ExtractUnpacksOnlyTheSignedZipIntoAnEmptyFolder() {
            var m = Kit.Package(dir); var zip = P(dir, "update.zip");
            UpdateCore.Extract(zip, P(dir, "staged"), m);
            foreach (var n in Kit.Names) Assert.Equal(n + " 1.2.0", File.ReadAllText(P(dir, "staged", n)));
            // Extracting again into the now non-empty staged folder is refused.
            Assert.Equal("새 준비 폴더가 필요해요.", Kit.Error(() => UpdateCore.Extract(zip, P(dir, "staged"), m)));
            var signed = m.sha256; m.sha256 = new string('0', 64);
            // A fresh folder is used so that only the zip hash check, now comparing against the
            // wrong hash, can fail.
            Assert.Equal("다운로드 파일 검증에 실패했어요.", Kit.Error(() => UpdateCore.Extract(zip, P(dir, "other"), m)));
            m.sha256 = signed;
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update)) archive.CreateEntry("web/extra.js");
            // Resealing after adding an entry makes size and hash match again, so only the entry
            // list differs from the signed file list.
            Kit.Seal(m, zip);
            Assert.Equal("ZIP 파일 목록이 서명 정보와 달라요.", Kit.Error(() => UpdateCore.Extract(zip, P(dir, "other"), m)));
        }

        // An install folder with old versions of two program files; returns the manifest of the new ones in dir/package.
        UpdateManifest OldInstall() {
            Directory.CreateDirectory(P(dir, "install", "web"));
            File.WriteAllText(P(dir, "install", "ThreadsWriter.exe"), "old exe");
            File.WriteAllText(P(dir, "install", "web", "index.html"), "old index");
            return Kit.Package(dir);
        }

        [Fact]
        public void ApplyReplacesWithBackupAndRollsBackOnFailure() {
            var m = OldInstall();
            // The callback receives each relative path; throwing for the config file makes Apply
            // fail, and the checks below show the old exe content back and the config, absent
            // before, not left behind.
            var error = Kit.Error(() => UpdateCore.Apply(P(dir, "package"), P(dir, "install"), P(dir, "failed"), m, f => { if (f == "ThreadsWriter.exe.config") throw new Exception("잠긴 파일"); }));
            Assert.StartsWith("업데이트 실패 · 이전 프로그램으로 복구했어요.", error);
            Assert.Equal("old exe", File.ReadAllText(P(dir, "install", "ThreadsWriter.exe")));
            Assert.False(File.Exists(P(dir, "install", "ThreadsWriter.exe.config")));
            // The same package applied again, with a new backup folder, succeeds.
            UpdateCore.Apply(P(dir, "package"), P(dir, "install"), P(dir, "backup"), m);
            foreach (var n in Kit.Names) Assert.Equal(n + " 1.2.0", File.ReadAllText(P(dir, "install", n)));
            Assert.Equal("old exe", File.ReadAllText(P(dir, "backup", "ThreadsWriter.exe")));
            Assert.Equal("old index", File.ReadAllText(P(dir, "backup", "web", "index.html")));
            // old-files.json lists only files that existed before the update; it is sorted here,
            // so the test does not depend on its order.
            Assert.Equal(new[] { "ThreadsWriter.exe", "web/index.html" }, UpdateCore.Json.Deserialize<string[]>(File.ReadAllText(P(dir, "backup", "old-files.json"))).OrderBy(x => x));
        }

        [Fact]
        public void RestoreBringsBackOldFilesAndRemovesNewOnes() {
            var m = OldInstall();
            UpdateCore.Apply(P(dir, "package"), P(dir, "install"), P(dir, "backup"), m);
            // Restore copies the backed-up files back and deletes files the update added.
            UpdateCore.Restore(P(dir, "install"), P(dir, "backup"), m);
            Assert.Equal("old exe", File.ReadAllText(P(dir, "install", "ThreadsWriter.exe")));
            Assert.Equal("old index", File.ReadAllText(P(dir, "install", "web", "index.html")));
            // Exactly two files remain: the two old ones, with none of the added files left.
            Assert.Equal(2, Directory.GetFiles(P(dir, "install"), "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void WritesReplaceWholeFilesAndLeaveNothingBeside() {
            var target = P(dir, "progress.json"); var source = P(dir, "source.txt");
            File.WriteAllText(target, "old"); File.WriteAllText(source, "installed");
            UpdateCore.Write(target, "written");
            Assert.Equal("written", File.ReadAllText(target));
            UpdateCore.InstallFile(source, target);
            Assert.Equal("installed", File.ReadAllText(target));
            // No temporary or spare file is left beside the target, and InstallFile leaves the
            // source in place.
            Assert.Equal(new[] { "progress.json", "source.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));
        }
    }
}
