/*
 * Tests UpdateJob's hand-off helpers on a fresh job folder under Kit.Updates. StartHelper gives up
 * on a start that never completes, Check accepts only job folders under the updates path, and
 * Recovery returns the draft path only when the draft exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;
namespace ThreadsWriter.Updates.Tests {
    public class UpdateJobTests : IDisposable {
        readonly string job = Kit.Folder(Kit.Updates);
        public void Dispose() { Directory.Delete(job, true); }

        [Fact]
        public async Task StartThatNeverAnswersIsCancelled() {
            // The injected start task never completes; after 100 ms StartHelper throws
            // TimeoutException and writes cancel-handoff.json, which HelperTests shows the helper
            // treats as a cancelled hand-off.
            await Assert.ThrowsAsync<TimeoutException>(() => UpdateJob.StartHelper(Path.Combine(job, "helper", "UpdaterHelper.exe"), job, () => new TaskCompletionSource<Process>().Task, 100));
            Assert.True(File.Exists(Path.Combine(job, "cancel-handoff.json")));
        }

        [Fact]
        public void CheckTakesOnlyJobFoldersUnderUpdates() {
            Assert.Equal(job, UpdateJob.Check(job));
            var name = Path.GetFileName(job);
            Assert.Equal("업데이트 작업 경로가 올바르지 않아요.", Kit.Error(() => UpdateJob.Check(Path.Combine(Path.GetTempPath(), name))));
            // A job name whose case differs from the lowercase GUID form is refused as well, as is
            // the same name under the temp folder.
            Assert.Equal("업데이트 작업 경로가 올바르지 않아요.", Kit.Error(() => UpdateJob.Check(Path.Combine(Kit.Updates, name.ToUpperInvariant()))));
        }

        [Fact]
        public void RecoveryGivesTheDraftOnlyWhenItExists() {
            // Without a draft the result is the empty string, not null.
            Assert.Equal("", UpdateJob.Recovery(job));
            File.WriteAllText(Path.Combine(job, "recovery-draft.json"), "{}");
            Assert.Equal(Path.Combine(job, "recovery-draft.json"), UpdateJob.Recovery(job));
        }
    }
}
