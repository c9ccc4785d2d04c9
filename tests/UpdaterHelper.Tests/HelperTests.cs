/*
 * Runs the real helper as a child process on a job folder laid out as the app would, and checks
 * that it refuses to install in two cases. The test copies the assembly that defines UpdateJob to
 * helper/UpdaterHelper.exe and writes request.json and a signed update.json; for the cancelled
 * case it also writes cancel-handoff.json. It then starts the helper through UpdateJob.StartHelper
 * and WaitReady. Both cases expect WaitReady to throw, exit code 1, a "failed" receipt and a
 * terminal progress state, and Dispose deletes the whole job folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
namespace ThreadsWriter.Updates.Tests {
    public class HelperTests : IDisposable {
        /// <summary>
        /// The folder is made under Kit.Updates rather than the temp folder, because UpdateJobTests
        /// shows UpdateJob.Check refusing job paths outside it.
        /// </summary>
        readonly string job = Kit.Folder(Kit.Updates);
        public void Dispose() { Directory.Delete(job, true); }

        // The app's hand-off: a job folder as the app lays it, the helper started by UpdateJob, its records read back.
        [Theory]
        [InlineData(false, "배포자 서명이 일치하지 않아 업데이트를 중단했어요.")]
        [InlineData(true, "앱 종료 인계를 취소했어요. 현재 프로그램은 유지됩니다.")]
        public async Task HelperRefusesAJobItMayNotInstall(bool cancelled, string message) {
            var helper = Path.Combine(job, "helper", "UpdaterHelper.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(helper));
            // The helper run here is the assembly under test itself, copied to where StartHelper
            // expects it.
            File.Copy(typeof(UpdateJob).Assembly.Location, helper);
            File.WriteAllText(Path.Combine(job, "request.json"), UpdateCore.Json.Serialize(new UpdateRequest { verifyOnly = true, installDir = Path.Combine(job, "test-install") }));
            // The envelope is signed with Kit's test key, not the distributor's, so without
            // cancellation the helper stops with the signature-mismatch message.
            File.WriteAllText(Path.Combine(job, "update.json"), Kit.Envelope(Kit.Package(job)));
            // With this file present the expected message is the cancelled hand-off one instead of
            // the signature failure.
            if (cancelled) File.WriteAllText(Path.Combine(job, "cancel-handoff.json"), "{}");
            using (var process = await UpdateJob.StartHelper(helper, job)) {
                var error = await Assert.ThrowsAsync<Exception>(() => UpdateJob.WaitReady(process, job));
                Assert.StartsWith("업데이트 도우미가 시작되지 않았어요", error.Message);
                // The helper must have exited before ExitCode can be read and before its result
                // files are read back.
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
            }
            var receipt = UpdateCore.Json.Deserialize<UpdateReceipt>(File.ReadAllText(Path.Combine(job, "result.json")));
            Assert.Equal("failed", receipt.status);
            Assert.Equal(message, receipt.message);
            Assert.True(UpdateCore.Json.Deserialize<UpdateProgressState>(File.ReadAllText(Path.Combine(job, "progress.json"))).terminal);
        }
    }
}
