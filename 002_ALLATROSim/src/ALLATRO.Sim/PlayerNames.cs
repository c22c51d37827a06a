/*
 * Validates and normalises player names and builds the "name:" rejection strings. TryNormalize
 * trims the text, collapses each inner whitespace run to one space, rejects disallowed characters,
 * and then checks the collapsed length against 2..12. Reject and TryParseReject add and strip the
 * prefix around a code.
 */
using System;
using System.Text;

namespace ALLATRO.Sim {
    /// <summary>Player name rules: normalisation, the allowed characters and the rejection codes.</summary>
    public static class PlayerNames {
        public const int MinLength = 2;

        public const int MaxLength = 12;

        public const string RejectPrefix = "name:";

        /// <summary>The machine half of a <c>name:</c> rejection.</summary>
        public const string Empty = "empty";
        public const string TooShort = "too_short";
        public const string TooLong = "too_long";
        public const string BadChar = "bad_char";
        public const string InUse = "in_use";
        public const string Taken = "taken";
        public const string Locked = "locked";
        public const string Unknown = "unknown";

        /// <summary>Trim, collapse, length-check.  Unicode letters pass.</summary>
        public static bool TryNormalize(string raw, out string name, out string error) {
            name = null;
            error = null;
            // Null is treated as empty and gets the Empty code.
            string trimmed = raw == null ? "" : raw.Trim();
            if (trimmed.Length == 0) { error = Empty; return false; }

            var sb = new StringBuilder(trimmed.Length);
            bool gap = false;
            foreach (char c in trimmed) {
                // Any whitespace counts, tabs included, so "Ann \t Lee" becomes "Ann Lee".
                if (char.IsWhiteSpace(c)) { gap = true; continue; }
                // Characters are checked before length, so "a$" reports bad_char, not too_short.
                if (!IsAllowed(c)) { error = BadChar; return false; }
                if (gap) { sb.Append(' '); gap = false; }
                sb.Append(c);
            }
            string built = sb.ToString();
            // Length is counted in UTF-16 chars of the collapsed name.
            if (built.Length < MinLength) { error = TooShort; return false; }
            if (built.Length > MaxLength) { error = TooLong; return false; }
            name = built;
            return true;
        }

        /// <summary>Letters (any script), digits, space, '_' '-'.</summary>
        public static bool IsAllowed(char c) {
            return char.IsLetter(c) || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == ' ';
        }

        public static string Reject(string code) { return RejectPrefix + code; }

        public static bool TryParseReject(string reason, out string code) {
            code = null;
            if (reason == null || !reason.StartsWith(RejectPrefix, StringComparison.Ordinal)) return false;
            code = reason.Substring(RejectPrefix.Length);
            // A bare "name:" returns false, with the code set to "".
            return code.Length > 0;
        }
    }
}
