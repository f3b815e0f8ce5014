/*
 * Turns text fields into grid data. SpacingParser.Parse splits the text on commas, semicolons,
 * spaces and tabs, and expands "spacing*count" tokens into repeated bays. It stops at the first
 * bad token, returning an empty list with an error message, and it caps the total at 200 bays.
 * LabelSequence.Build makes count labels from a start label and an increment, either as a letter
 * sequence (A…Z, AA…) or as a prefix followed by a zero-padded number. It returns an empty list
 * with an error when the input is invalid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace TalvoLix.GridGenerator
{
    /// <summary>
    /// Bay-spacing parser: <c>6000*5</c> = five bays of 6000, comma/space/semicolon separated.
    /// </summary>
    public static class SpacingParser
    {
        /// <summary>
        /// The token is digits with an optional decimal part and an optional "*count". There is no
        /// sign or exponent, so a negative spacing fails here as invalid syntax.
        /// </summary>
        static readonly Regex Token = new(
            @"^(\d+(?:\.\d+)?)(?:\*(\d+))?$",
            RegexOptions.Compiled
        );

        public static List<double> Parse(string text, out string error)
        {
            error = null;

            List<double> bays = new();

            string[] tokens =
                (text ?? "")
                    .Split(
                        new[] { ',', ';', ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries
                    );

            // Empty or whitespace-only text gives an empty list with error still null.
            if (tokens.Length == 0) return bays;

            foreach (var raw in tokens)
            {
                var match = Token.Match(raw);

                if (!match.Success)
                {
                    error = $"“{raw}” isn’t valid — use 6000 or 6000*5";
                    return new List<double>();
                }

                // The invariant culture makes "." the decimal separator on every locale. Overflow
                // is rejected whether it shows up as a failed parse or as infinity.
                if (!double.TryParse(
                        match.Groups[1].Value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double spacing
                    )
                    || double.IsInfinity(spacing)
                    || spacing > 1e100)
                {
                    error = "Spacing is too large";
                    return new List<double>();
                }

                // Only zero values such as "0" or "0.0" reach this check, since the regex has
                // already excluded signs.
                if (spacing <= 0)
                {
                    error = "Spacing must be greater than 0";
                    return new List<double>();
                }

                int count = 1;

                // The count group is all digits, so int.TryParse fails only on overflow, which is
                // reported as too many bays.
                if (match.Groups[2].Success &&
                    !int.TryParse(match.Groups[2].Value, out count))
                {
                    error = "Too many bays (max 200)";
                    return new List<double>();
                }

                // "6000*0" gives a count of 0.
                if (count < 1)
                {
                    error = "Repeat count must be at least 1";
                    return new List<double>();
                }

                // Comparing against 200 minus the current count avoids overflowing an int sum.
                // Example: with 150 bays so far, "6000*60" exceeds the 50 left and fails.
                if (count > 200 - bays.Count)
                {
                    error = "Too many bays (max 200)";
                    return new List<double>();
                }

                for (int i = 0; i < count; i++)
                    bays.Add(spacing);
            }

            return bays;
        }
    }

    /// <summary>
    /// Label generator: letters run A…Z, AA… (skipping I and O when asked),
    /// numbers keep their zero padding, prefixed letters keep the prefix — all stepping by an increment.
    /// </summary>
    public static class LabelSequence
    {
        /// <summary>
        /// The increment is checked before the label. isStepError is true only for that failure, so
        /// the caller can tell which input was wrong.
        /// </summary>
        public static List<string> Build(string start,
                                         string stepText,
                                         int count,
                                         bool skipIO,
                                         out string error,
                                         out bool isStepError)
        {
            error = null;
            isStepError = false;

            var labels = new List<string>();

            string trimmed = (start ?? "").Trim();

            // NumberStyles.None accepts bare digits only, with no sign, separators or inner
            // spaces.
            if (!int.TryParse(
                    (stepText ?? "").Trim(),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int step)
                || step < 1)
            {
                error = "Increment must be a whole number ≥ 1";
                isStepError = true;
                return labels;
            }

            if (trimmed.Length == 0)
            {
                error = "Label required";
                return labels;
            }

            if (trimmed.Length > 128)
            {
                error = "Label is too long (max 128 characters)";
                return labels;
            }

            if (Regex.IsMatch(trimmed, "^[A-Za-z]+$"))
            {
                // The skip alphabet has 24 letters, so the base of the letter arithmetic changes
                // with skipIO.
                string letters = skipIO
                    ? "ABCDEFGHJKLMNPQRSTUVWXYZ"
                    : "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

                string processed = trimmed.ToUpperInvariant();

                if (skipIO && (processed.Contains('I') || processed.Contains('O')))
                {
                    error = "First label contains I or O";
                    return labels;
                }

                BigInteger value = 0;

                foreach (char c in processed)
                    value = value * letters.Length + letters.IndexOf(c) + 1;

                // The output is lowercase only when the start label was all lowercase; mixed case
                // such as "Ab" gives uppercase labels.
                bool lower = trimmed == trimmed.ToLowerInvariant();

                for (int i = 0; i < count; i++)
                {
                    BigInteger n = value;
                    string token = "";

                    // Subtracting 1 before each digit undoes the missing zero. Example: 28 → index
                    // 1 'B', then n=1 → index 0 'A', giving "AB".
                    while (n > 0)
                    {
                        int index = (int)((n - 1) % letters.Length);

                        token = letters[index] + token;

                        n = (n - 1) / letters.Length;
                    }

                    labels.Add(lower ? token.ToLowerInvariant() : token);

                    // The increment steps the numeric value. Start A with step 2 gives A, C, E,
                    // and Z with step 1 rolls over to AA.
                    value += step;
                }
            }
            else
            {
                // Accepts optional letters followed by digits, such as "G1" or "01". A label like
                // "1A" fails.
                var match = Regex.Match(trimmed, "^([A-Za-z]*)([0-9]+)$");

                if (!match.Success)
                {
                    error = "Label must end in a letter or a number";
                    return labels;
                }

                string prefix = match.Groups[1].Value;
                string digits = match.Groups[2].Value;

                // BigInteger lets digit strings of any length up to the 128-character cap be
                // parsed without overflow.
                BigInteger value = BigInteger.Parse(digits, CultureInfo.InvariantCulture);

                for (int i = 0; i < count; i++)
                {
                    // PadLeft keeps the original digit width as a minimum. Example: "09" gives 09,
                    // 10, 11, and "099" gives 099, 100. The prefix is kept exactly as typed.
                    labels.Add(
                        prefix +
                        (value + new BigInteger(i) * step)
                        .ToString(CultureInfo.InvariantCulture)
                        .PadLeft(digits.Length, '0')
                    );
                }
            }

            return labels;
        }
    }
}
