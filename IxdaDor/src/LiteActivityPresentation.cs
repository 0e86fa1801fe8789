/*
 * Turns operation state into what the UI shows. OperationSnapshot records an operation's kind,
 * phase and start time. OperationResultView maps a result state code to translation keys, flags
 * and a tone, and picks an animation for each operation kind. ActivityGate numbers activities so
 * late completions from older ones can be told apart. ActivityMotionPolicy and OperationResultText
 * decide animation and compose the final message. OperationPresentationTests runs these rules
 * through a caller-supplied check callback.
 */
using System;

namespace IxdaDor
{
    /// <summary>
    /// Immutable. A phase change creates a new instance through With, which keeps the kind and the
    /// original start time.
    /// </summary>
    public sealed class OperationSnapshot
    {
        public OperationKind Kind { get; private set; }
        public OperationPhase Phase { get; private set; }
        public string State { get; private set; }
        public DateTime StartedUtc { get; private set; }
        /// <summary>
        /// Only in-progress phases count as active. Idle, Completed, Failed, Warning and
        /// AwaitingRestart are all treated as inactive, so a restart wait does not keep background
        /// motion running.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return Phase != OperationPhase.Idle && Phase != OperationPhase.Completed &&
                    Phase != OperationPhase.Failed && Phase != OperationPhase.Warning &&
                    Phase != OperationPhase.AwaitingRestart;
            }
        }

        public OperationSnapshot(OperationKind kind, OperationPhase phase, string state)
            : this(kind, phase, state, DateTime.UtcNow) { }

        private OperationSnapshot(OperationKind kind, OperationPhase phase, string state, DateTime startedUtc)
        {
            // A null state is stored as an empty string, so State is never null.
            Kind = kind; Phase = phase; State = state ?? ""; StartedUtc = startedUtc;
        }

        public OperationSnapshot With(OperationPhase phase, string state)
        {
            return new OperationSnapshot(Kind, phase, state, StartedUtc);
        }
    }

    /// <summary>
    /// Holds translation keys rather than final text. Confirmed marks results that finished
    /// successfully, WaitingForUser marks results that need the user to act, Warning marks results
    /// needing attention, and Tone is one of success, warning, error, neutral or demo.
    /// </summary>
    public sealed class OperationResultView
    {
        public string StateCode { get; private set; }
        public string TitleKey { get; private set; }
        public string ExplanationKey { get; private set; }
        public string NextKey { get; private set; }
        public string RawNote { get; private set; }
        public bool Confirmed { get; private set; }
        public bool WaitingForUser { get; private set; }
        public bool Warning { get; private set; }
        public string Tone { get; private set; }

        private OperationResultView(string code, string title, string explanation,
            string next, string note, bool confirmed, bool waiting, bool warning, string tone)
        {
            StateCode = code; TitleKey = title; ExplanationKey = explanation; NextKey = next;
            RawNote = note ?? ""; Confirmed = confirmed; WaitingForUser = waiting;
            Warning = warning; Tone = tone;
        }

        public static OperationResultView ForState(string state, string note)
        {
            // A null state becomes "UNKNOWN", and it then falls through to the default branch.
            string code = state ?? "UNKNOWN";
            switch (code)
            {
                case "READ_OK":
                    return new OperationResultView(code, "ResultReadOk", "ResultReadOkExplain", "ResultNextServices", note, true, false, false, "success");
                case "BLOCKED":
                    return new OperationResultView(code, "ResultBlocked", "ResultBlockedExplain", "ResultNextReview", note, false, false, true, "warning");
                case "RESET_STARTED":
                    return new OperationResultView(code, "ResultResetStarted", "ResultResetStartedExplain", "ResultNextVerify", note, false, false, true, "warning");
                case "AWAITING_RESTART":
                    // This is the only state that sets WaitingForUser.
                    return new OperationResultView(code, "ResultAwaitingRestart", "ResultAwaitingRestartExplain", "ResultNextRestart", note, false, true, true, "warning");
                case "RESET_UNCONFIRMED":
                    return new OperationResultView(code, "ResultResetUnconfirmed", "ResultResetUnconfirmedExplain", "ResultNextReview", note, false, false, true, "warning");
                case "VERIFIED":
                    return new OperationResultView(code, "ResultVerified", "ResultVerifiedExplain", "ResultNextDone", note, true, false, false, "success");
                case "VERIFIED_AFTER_UNCERTAIN":
                    // The state is confirmed but still flagged as a warning, unlike plain
                    // VERIFIED.
                    return new OperationResultView(code, "ResultVerifiedAfterUncertain", "ResultVerifiedAfterUncertainExplain", "ResultNextDone", note, true, false, true, "warning");
                case "COUNTERS_MATCH_ERROR_STATE":
                    return new OperationResultView(code, "ResultCountersMatchError", "ResultCountersMatchErrorExplain", "ResultNextReview", note, false, false, true, "warning");
                case "VERIFY_FAILED":
                    return new OperationResultView(code, "ResultVerifyFailed", "ResultVerifyFailedExplain", "ResultNextReview", note, false, false, true, "error");
                // Unrecognized codes keep their own StateCode but use the ResultUnknown keys with
                // a neutral tone. For example, "FUTURE_CODE" stays "FUTURE_CODE". Compose later
                // appends the code in brackets.
                default:
                    return new OperationResultView(code, "ResultUnknown", "ResultUnknownExplain", "ResultNextReview", note, false, false, true, "neutral");
            }
        }

        public static OperationResultView Demo(OperationKind kind)
        {
            // The operation kind's name becomes the note. Compose never appends the note for DEMO
            // results.
            return new OperationResultView("DEMO", "ActivityDemo", "DemoNoHardware", "ActivityNext", kind.ToString(), false, false, true, "demo");
        }
        public static OperationResultView Submitted(string note) { return new OperationResultView("PRINT_SUBMITTED", "PrintSubmitted", "PrintSubmittedExplain", "ActivityNext", note, false, false, false, "success"); }
        public static OperationResultView ActivationLoaded(string note) { return new OperationResultView("ACTIVATION_LOADED", "ActivationReady", "ActivationLoadedExplain", "ActivityNext", note, true, false, false, "success"); }
        public static OperationResultView Discovered(string note)
        {
            // The note carries the number of devices found, such as "3". An empty note or "0"
            // switches both the explanation and the next step to the empty-discovery variants.
            bool none = string.IsNullOrEmpty(note) || note == "0";
            return new OperationResultView("DISCOVERY_OK", "ResultDiscovery", none ? "ResultDiscoveryEmptyExplain" : "ResultDiscoveryExplain", none ? "ResultNextDiscovery" : "ResultNextRead", note, false, false, false, "neutral");
        }

        /// <summary>
        /// Reset and Verify share the rotating animation, while Discovery, Read and Activation
        /// share the scan animation. Any unlisted kind gets no animation.
        /// </summary>
        public static AnimationMode AnimationFor(OperationKind kind)
        {
            switch (kind)
            {
                case OperationKind.Print: return AnimationMode.Paper;
                case OperationKind.Reset:
                case OperationKind.Verify: return AnimationMode.Rotate;
                case OperationKind.DemoCleaning: return AnimationMode.NozzlePulse;
                case OperationKind.DemoFlushing: return AnimationMode.Flow;
                case OperationKind.DemoInitialCharge: return AnimationMode.Fill;
                case OperationKind.Discovery:
                case OperationKind.Read:
                case OperationKind.Activation: return AnimationMode.Scan;
                default: return AnimationMode.None;
            }
        }
    }

    /// <summary>
    /// Each Begin invalidates every earlier number. For example, Begin returns 1 and then 2, after
    /// which IsCurrent(1) is false. The gate keeps no lock of its own.
    /// </summary>
    public sealed class ActivityGate
    {
        private int generation;
        private int completedGeneration;
        public int Begin() { return ++generation; }
        public bool IsCurrent(int value) { return value == generation; }
        public bool TryComplete(int value)
        {
            // Completion succeeds only for the current number and only once. In the example above,
            // TryComplete(2) returns true the first time and false after that.
            if (!IsCurrent(value) || completedGeneration == value) return false;
            completedGeneration = value; return true;
        }
        public int Current { get { return generation; } }
    }

    public static class ActivityMotionPolicy
    {
        public static bool CanAnimate(OperationSnapshot activity, OperationResultView result,
            bool minimized, bool effectiveReducedMotion)
        {
            // Motion runs only while an active snapshot has no result shown yet, and never while
            // minimized or with reduced motion. A restored window therefore does not restart
            // animation over a finished or waiting result.
            return activity != null && activity.IsActive && result == null &&
                !minimized && !effectiveReducedMotion;
        }
        public static bool CanAcceptOperation(bool busy, bool demoBusy) { return !busy && !demoBusy; }
    }

    public static class OperationResultText
    {
        /// <summary>
        /// Starts from the translated explanation. For unknown states it adds the code in brackets.
        /// It then adds the raw note on a new line through the technical translator, skipping the
        /// note for DEMO and DISCOVERY_OK results.
        /// </summary>
        public static string Compose(OperationResultView result, Func<string, string> translate, Func<string, string> technical)
        {
            string text = translate(result.ExplanationKey);
            if (result.StateCode == "UNKNOWN" || result.TitleKey == "ResultUnknown") text += " [" + result.StateCode + "]";
            // This early return for an empty discovery has the same outcome as the condition
            // below, which also excludes every DISCOVERY_OK note.
            if (result.StateCode == "DISCOVERY_OK" && result.RawNote == "0") return text;
            if (!string.IsNullOrEmpty(result.RawNote) && result.StateCode != "DEMO" && result.StateCode != "DISCOVERY_OK")
                text += Environment.NewLine + technical(result.RawNote);
            return text;
        }
    }

    public static class OperationPresentationTests
    {
        /// <summary>
        /// Each check passes a condition and a description to the callback and adds one to the
        /// count. The method returns 28: ten state mappings plus eighteen individual checks.
        /// </summary>
        public static int Run(Action<bool, string> check)
        {
            int count = 0;
            // The last entry is deliberately unrecognized, to prove that unknown codes keep their
            // original code.
            string[] states = { "READ_OK", "BLOCKED", "RESET_STARTED", "AWAITING_RESTART", "RESET_UNCONFIRMED", "VERIFIED", "VERIFIED_AFTER_UNCERTAIN", "COUNTERS_MATCH_ERROR_STATE", "VERIFY_FAILED", "FUTURE_CODE" };
            foreach (string state in states)
            {
                var result = OperationResultView.ForState(state, "note");
                check(result.StateCode == state, "state mapping preserves " + state); count++;
            }
            var started = new OperationSnapshot(OperationKind.Reset, OperationPhase.Resetting, "reset");
            var waiting = started.With(OperationPhase.AwaitingRestart, "wait");
            check(started.StartedUtc == waiting.StartedUtc, "snapshot transition preserves start time"); count++;
            check(!waiting.IsActive, "awaiting restart is user waiting, not background activity"); count++;
            var gate = new ActivityGate();
            int first = gate.Begin();
            int second = gate.Begin();
            check(!gate.IsCurrent(first) && gate.IsCurrent(second), "stale activity generation is rejected"); count++;
            // The first call completes generation 2 and the second call must be refused.
            check(gate.TryComplete(second) && !gate.TryComplete(second), "completed generation cannot finish twice"); count++;
            check(!ActivityMotionPolicy.CanAnimate(waiting, null, false, false), "awaiting restart never animates on restore"); count++;
            check(!ActivityMotionPolicy.CanAnimate(new OperationSnapshot(OperationKind.Read, OperationPhase.Completed, "ok"), OperationResultView.ForState("READ_OK", ""), false, false), "completed result never restarts motion"); count++;
            check(!ActivityMotionPolicy.CanAnimate(new OperationSnapshot(OperationKind.Read, OperationPhase.Reading, ""), null, false, true), "reduced motion blocks decoration"); count++;
            check(ActivityMotionPolicy.CanAcceptOperation(false, false) && !ActivityMotionPolicy.CanAcceptOperation(false, true), "demo ownership rejects competing operation"); count++;
            check(OperationResultView.AnimationFor(OperationKind.Read) == AnimationMode.Scan, "read uses scan animation"); count++;
            check(OperationResultView.AnimationFor(OperationKind.Print) == AnimationMode.Paper, "print uses paper animation"); count++;
            check(OperationResultView.AnimationFor(OperationKind.DemoCleaning) == AnimationMode.NozzlePulse, "cleaning uses nozzle animation"); count++;
            check(OperationResultView.AnimationFor(OperationKind.DemoFlushing) == AnimationMode.Flow, "flushing uses flow animation"); count++;
            check(OperationResultView.AnimationFor(OperationKind.DemoInitialCharge) == AnimationMode.Fill, "charge uses fill animation"); count++;
            var discovery = OperationResultView.Discovered("3");
            check(discovery.StateCode == "DISCOVERY_OK" && discovery.NextKey == "ResultNextRead", "discovery result keeps count and next step"); count++;
            var emptyDiscovery = OperationResultView.Discovered("0");
            check(emptyDiscovery.NextKey == "ResultNextDiscovery", "empty discovery advises another discovery"); count++;
            check(discovery.Tone == "neutral" && OperationResultView.ForState("VERIFY_FAILED", "").Tone == "error", "result tone is semantic"); count++;
            string longNote = "Identitet, očitavanje i plan su provereni. Nije izvršen upis.";
            var read = OperationResultView.ForState("READ_OK", longNote);
            // Identity translation plus an "EN:" prefix shows that the whole note goes through the
            // technical translator as a single string, placed after a line break.
            string composed = OperationResultText.Compose(read, key => key, value => "EN:" + value);
            check(read.RawNote == longNote && composed.Contains("EN:" + longNote) && composed.Contains("\n"), "whole technical note is translated with separator"); count++;
            var future = OperationResultView.ForState("FUTURE_CODE", "raw");
            check(future.TitleKey == "ResultUnknown" && future.StateCode == "FUTURE_CODE", "unknown state keeps original code"); count++;
            return count;
        }
    }
}
