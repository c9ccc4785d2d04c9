/*
 * These types hold an update's progress snapshot and its final success flag and message.
 */
namespace ThreadsWriter.Updates {
    public sealed class UpdateProgressState { public int percent; public string phase = "", message = "", detail = "", at = ""; public bool terminal, success; }
    public sealed class UpdateOutcome { public bool success; public string message = ""; }
}
