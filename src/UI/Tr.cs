/*
 * Turns the UI language, text ids, money amounts, end reasons and cause rows into display strings.
 * Current returns the configured language unless it is Auto, in which case it maps the game's
 * locale code and caches that result for the rest of the frame. T reads the current language's
 * table, then English, then the id's own name. Money groups digits with a separator cached per
 * language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ItemStats.Tracking;
using UnityEngine;

namespace ItemStats.UI
{
    internal static class Tr
    {
        /// <summary>
        /// Frame of the last locale lookup; starting at -1 makes the first Auto read always
        /// resolve.
        /// </summary>
        static int _resolvedFrame = -1;
        static UiLanguage _resolved = UiLanguage.English;

        public static UiLanguage Current
        {
            get
            {
                if (PluginConfig.Language.Value != UiLanguage.Auto) return PluginConfig.Language.Value;
                // The game's locale is read at most once per frame, however often Current is
                // called.
                if (Time.frameCount != _resolvedFrame)
                {
                    _resolvedFrame = Time.frameCount;
                    _resolved = FromGame();
                }

                return _resolved;
            }
        }

        static UiLanguage FromGame()
        {
            // Any exception while reading the game's locale gives English.
            try
            {
                return FromCode(SemiFunc.LocaleGetCode());
            }
            catch
            {
                return UiLanguage.English;
            }
        }

        static UiLanguage FromCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return UiLanguage.English;

            foreach (var entry in Translations.Codes)
            {
                if (string.Equals(entry.Value, code, StringComparison.OrdinalIgnoreCase)) return entry.Key;
            }

            // With no exact match, a code such as "pt-BR" compares "pt" with the part before the
            // first dash of each known code, and the first match in enumeration wins.
            var neutral = code.Split('-')[0];
            foreach (var entry in Translations.Codes)
            {
                if (string.Equals(entry.Value.Split('-')[0], neutral, StringComparison.OrdinalIgnoreCase)) return entry.Key;
            }

            return UiLanguage.English;
        }

        public static string T(TextId id)
        {
            if (Translations.Table.TryGetValue(Current, out var table) && table.TryGetValue(id, out var text))
            {
                return text;
            }

            // An id missing from English too is shown as its enum name.
            return Translations.English.TryGetValue(id, out var fallback) ? fallback : id.ToString();
        }

        public static string T(TextId id, object arg)
        {
            try
            {
                return string.Format(T(id), arg);
            }
            catch (FormatException)
            {
                return string.Format(Translations.English[id], arg); // keep English when a translation's placeholder is wrong
            }
        }

        /// <summary>
        /// Filled lazily by Numbers, one entry per language.
        /// </summary>
        static readonly Dictionary<UiLanguage, NumberFormatInfo> NumberFormats = new Dictionary<UiLanguage, NumberFormatInfo>();

        static NumberFormatInfo Numbers(UiLanguage language)
        {
            if (NumberFormats.TryGetValue(language, out var format)) return format;

            var separator = ",";
            try
            {
                if (Translations.Codes.TryGetValue(language, out var culture)) separator = new CultureInfo(culture).NumberFormat.NumberGroupSeparator;
            }
            catch
            {
                // keep the comma
            }

            // An empty separator, or one starting with whitespace, becomes a plain space.
            if (string.IsNullOrEmpty(separator) || char.IsWhiteSpace(separator[0])) separator = " ";

            format = new NumberFormatInfo { NumberGroupSeparator = separator };
            NumberFormats[language] = format;
            return format;
        }

        public static string Money(float value)
        {
            // For -1234.6, rounding gives -1235, Abs gives 1235, and "N0" with a comma prints
            // "$1,235"; the sign is always dropped.
            return "$" + Mathf.Abs(Mathf.Round(value)).ToString("N0", Numbers(Current));
        }

        public static string Pieces(int count) => T(TextId.Pieces, count);

        public static string Reason(EndReason reason)
        {
            // Any reason other than the three listed shows the current-state text.
            return reason switch
            {
                EndReason.LevelCompleted => T(TextId.LevelCompleted),
                EndReason.LevelFailed => T(TextId.LevelFailed),
                EndReason.Left => T(TextId.LeftLevel),
                _ => T(TextId.CurrentState)
            };
        }

        public static string Cause(LevelStats.CauseRow cause)
        {
            // Player rows show the stored name untranslated; any unlisted kind counts as
            // environment.
            return cause.Kind switch
            {
                CauseKind.Player => cause.PlayerName,
                CauseKind.Monster => T(TextId.Monsters),
                CauseKind.Trap => T(TextId.Traps),
                _ => T(TextId.Environment)
            };
        }
    }
}
