/*
 * Runs UpdateProgressForm with Application.Run on one shared STA thread fed by a blocking queue,
 * and drives it from the test thread through Invoke. In the success test, one progress report and
 * a successful outcome lead the window to show success with a full bar and close by itself. In the
 * failure test, a close request is refused while work is pending. An exception from the outcome
 * task then shows the failure text and enables the close button.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
namespace ThreadsWriter.Updates.Tests {
    // Needs a display: run under xvfb-run.
    public class UpdateProgressFormTests {
        // One UI thread for all windows: Mono's WinForms timers stop ticking on a second UI thread once the first has ended.
        static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
        static UpdateProgressFormTests() {
            // A background thread does not keep the test process alive. Actions run one at a time,
            // so a second window waits until the first one's Application.Run returns.
            var thread = new Thread(() => { foreach (var run in ui.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            // WinForms windows need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        // Makes and runs the window with Application.Run, as the helper's Main does; the returned event is set when the window has closed.
        static ManualResetEventSlim Show(Func<UpdateProgressForm> make, out UpdateProgressForm form) {
            var shown = new ManualResetEventSlim(); var closed = new ManualResetEventSlim(); UpdateProgressForm made = null;
            ui.Add(() => { made = make(); made.Shown += (s, e) => shown.Set(); Application.Run(made); closed.Set(); });
            // Waits up to 10 s for Shown, so the form exists before the test touches it.
            Assert.True(shown.Wait(10000));
            form = made;
            return closed;
        }
        static Control Find(Form form, string name) { return form.Controls.Find(name, true)[0]; }
        /// <summary>
        /// Invoke runs the read on the UI thread, because controls may only be accessed from the
        /// thread that made them.
        /// </summary>
        static T On<T>(Form form, Func<T> read) { return (T)form.Invoke(read); }

        [Fact]
        public void SuccessShowsCompletionAndClosesByItself() {
            string status = null; var value = 0;
            UpdateProgressForm form;
            var closed = Show(() => new UpdateProgressForm(Kit.Updates, async report => { report("프로그램 파일을 교체하고 있어요", 40, "ThreadsWriter.exe"); await Task.Delay(100); return new UpdateOutcome { success = true, message = "v1.2.0 업데이트가 완료됐어요." }; }), out form);
            // The values are read as the window closes, while its controls are still there to
            // read.
            form.FormClosed += (s, e) => { status = Find(form, "installStatus").Text; value = ((ProgressBar)Find(form, "installProgress")).Value; };
            Assert.True(closed.Wait(20000));
            Assert.Equal("업데이트 성공", status);
            // The bar shows 100 although the only report said 40, so success fills the bar.
            Assert.Equal(100, value);
        }

        [Fact]
        public void WindowStaysOpenWhileRunningThenShowsTheFailure() {
            var outcome = new TaskCompletionSource<UpdateOutcome>();
            UpdateProgressForm form;
            var closed = Show(() => new UpdateProgressForm(Kit.Updates, report => outcome.Task), out form);
            // Close is asked for while the outcome task is pending; the window stays visible and
            // its detail text starts with the in-progress notice, otherwise "closed" fails the
            // check.
            Assert.StartsWith("파일 교체가 진행 중이에요", On(form, () => { form.Close(); return form.Visible ? Find(form, "installDetail").Text : "closed"; }));
            outcome.SetException(new Exception("디스크 공간이 부족해요."));
            var clock = Stopwatch.StartNew();
            while (On(form, () => Find(form, "installStatus").Text) != "업데이트 실패" && clock.ElapsedMilliseconds < 10000) Thread.Sleep(50);
            Assert.Equal("업데이트 실패", On(form, () => Find(form, "installStatus").Text));
            Assert.Equal("디스크 공간이 부족해요.", On(form, () => Find(form, "installDetail").Text));
            Assert.True(On(form, () => Find(form, "installClose").Enabled));
            // Once the failure is shown, Close succeeds, Application.Run returns and the closed
            // event is set.
            form.Invoke((Action)form.Close);
            Assert.True(closed.Wait(10000));
        }
    }
}
