/*
 * Holds the rules that decide which printer operations are allowed. LiteOperationGate lets only
 * one operation run at a time and counts each entry. LitePolicy checks whether a session record
 * permits a reset or verification, and whether a read is recent enough.
 */
using System;

namespace IxdaDor
{
    // One operation at a time.
    public sealed class LiteOperationGate
    {
        private int active;
        private int generation;

        public int Ticket { get { return System.Threading.Volatile.Read(ref generation); } }
        public bool Busy { get { return System.Threading.Volatile.Read(ref active) != 0; } }

        public bool TryEnter()
        {
            // Only the caller that changes active from 0 to 1 gets in. Concurrent callers see 1
            // and return false without touching the ticket.
            if (System.Threading.Interlocked.CompareExchange(ref active, 1, 0) != 0) return false;
            // The ticket grows only on a successful entry, so each operation that is admitted gets
            // a distinct number.
            System.Threading.Interlocked.Increment(ref generation);
            return true;
        }

        public void Exit() { System.Threading.Interlocked.Exchange(ref active, 0); }
    }

    public static class LitePolicy
    {
        public static bool CanReset(SessionRecord r, bool busy, bool demo, bool hasGrant)
        {
            return !busy && !demo && hasGrant && r != null && !r.Demo && r.State == "READ_OK" &&
                r.Before != null && Parser.ResetStateAllowed(r.Before.State);
        }

        public static bool CanVerify(SessionRecord r, bool busy, bool demo)
        {
            // The record's demo flag must equal the current mode, so a demo record cannot be
            // verified in real mode and a real record cannot be verified in demo mode.
            return !busy && r != null && r.Demo == demo && Labels.CanVerify(r.State);
        }

        /// <summary>
        /// A return value of 0 from the printer queue's PrintTestPage method means the page was
        /// submitted.
        /// </summary>
        public static bool PrintSubmitted(uint code) { return code == 0; }
        public static bool Motion(bool busy, bool reduced, bool systemMotion, bool minimized)
        {
            return busy && !reduced && systemMotion && !minimized;
        }
        public static bool SerialMatches(string typed, string serial)
        {
            // Only the typed value is trimmed, and the comparison is ordinal and case-sensitive.
            return !string.IsNullOrWhiteSpace(typed) && !string.IsNullOrWhiteSpace(serial) &&
                string.Equals(typed.Trim(), serial, StringComparison.Ordinal);
        }
        public static bool AlreadyAtResetValues(SessionRecord r)
        {
            return r != null && r.Before != null && (r.Before.State == "IDLE" || r.Before.State == "WAITING") &&
                r.Expected != null && r.Expected.Count > 0 && r.Before.Values != null &&
                Parser.MatchesExpected(r.Before.Values, r.Expected);
        }
        public static bool Fresh(SessionRecord r, DateTime now)
        {
            DateTimeOffset at;
            // A read must be at most 10 minutes old and no more than 30 seconds in the future. For
            // example, a read at 12:00 is fresh at 12:09 and stale at 12:11.
            return r != null && r.Before != null && DateTimeOffset.TryParse(r.Before.AtUtc, out at) &&
                at.UtcDateTime <= now.AddSeconds(30) && now - at.UtcDateTime <= TimeSpan.FromMinutes(10);
        }
    }
}
