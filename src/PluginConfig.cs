/*
 * Declares the mod's user settings as BepInEx config entries. It binds them, with defaults and
 * descriptions, to the plugin's config file under the General, Overlay, LevelStart and Debug
 * sections. Other code reads each entry's Value, as Plugin does with DumpKey every frame.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ItemStats
{
    internal static class PluginConfig
    {
        public static ConfigEntry<UiLanguage> Language;
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<KeyboardShortcut> ExplainKey;
        public static ConfigEntry<bool> AutoShow;
        public static ConfigEntry<bool> ShowDamageCauses;
        public static ConfigEntry<bool> ShowPlayers;
        public static ConfigEntry<float> Scale;
        public static ConfigEntry<bool> UpdateAfterExtraction;
        public static ConfigEntry<bool> LevelStartInfo;
        public static ConfigEntry<float> LevelStartSeconds;
        public static ConfigEntry<KeyboardShortcut> DumpKey;
        public static ConfigEntry<bool> LogEvents;

        /// <summary>
        /// Must run before any entry is read, because every field stays null until then;
        /// Plugin.Awake calls it before adding the overlay and applying patches. Binding a key that
        /// is already in the file returns the saved value, so the defaults here apply only when a
        /// key is missing.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Language = config.Bind("General", "Language", UiLanguage.Auto,
                "Language of the overlay. Auto uses the language selected in the game (English if the mod has no translation for it). All languages the game supports are available, plus Czech.");
            // The default keys are F8 for the panel, F7 for explanations and F9 for the dump, each
            // a single key with no modifiers.
            ToggleKey = config.Bind("Overlay", "ToggleKey", new KeyboardShortcut(KeyCode.F8), "Key that hides or shows the summary of the last level.");
            ExplainKey = config.Bind("Overlay", "ExplainKey", new KeyboardShortcut(KeyCode.F7), "Key that shows or hides explanations of the rows. Works only while the statistics panel (ToggleKey) is shown.");
            AutoShow = config.Bind("Overlay", "AutoShow", true, "Show the summary automatically after a level ends (in the truck or shop).");
            ShowDamageCauses = config.Bind("Overlay", "ShowDamageCauses", true, "Break the damage down by cause (players, monsters, traps, environment).");
            ShowPlayers = config.Bind("Overlay", "ShowPlayers", true, "Show the per-player section.");
            // AcceptableValueRange keeps Scale between 0.5 and 2, so a value of 3 in the file is
            // clamped to 2.
            Scale = config.Bind("Overlay", "Scale", 1f, new ConfigDescription("Size of the panels (1 = default).", new AcceptableValueRange<float>(0.5f, 2f)));
            UpdateAfterExtraction = config.Bind("Overlay", "UpdateAfterExtraction", true,
                "During a level, the panel (ToggleKey) shows the level's valuables. If true, it is updated after every extraction with what was extracted and how many valuables are left and their current value; if false, it shows only the values at the start.");
            LevelStartInfo = config.Bind("LevelStart", "Enabled", true, "When a level starts, briefly show how many valuables it has and their total value.");
            // The same clamping holds DurationSeconds between 2 and 60 seconds, so a value of 1
            // becomes 2.
            LevelStartSeconds = config.Bind("LevelStart", "DurationSeconds", 8f, new ConfigDescription("How long the level start info stays on screen.", new AcceptableValueRange<float>(2f, 60f)));
            DumpKey = config.Bind("Debug", "DumpKey", new KeyboardShortcut(KeyCode.F9), "Writes the current level statistics to the log.");
            LogEvents = config.Bind("Debug", "LogEvents", false, "Log every tracked event (grab, damage, extraction).");
        }
    }
}
