/*
 * Entry point of the BepInEx plugin. Awake stores the logger, binds the settings, attaches the
 * stats overlay and applies the Harmony patch classes in this assembly. Each frame, Update
 * advances the network stats sync while a run exists, and writes a level summary to the log when
 * the dump key is pressed. Exceptions from both frame steps go to Errors.Report, which limits
 * repeated logs per place and exception type.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ItemStats
{
    /// <summary>
    /// Statistics from the level.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ItemStats";
        public const string PluginName = "ItemStats";
        public const string PluginVersion = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        Harmony _harmony;

        void Awake()
        {
            // Set first, since ApplyPatches and Errors.Report both log through this static field.
            Log = Logger;
            PluginConfig.Bind(Config);

            // UI is created at startup.
            gameObject.AddComponent<UI.StatsOverlay>();

            _harmony = new Harmony(PluginGuid);
            ApplyPatches();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        void ApplyPatches()
        {
            var ok = 0;
            var fail = 0;
            // Each class with a HarmonyPatch attribute is patched on its own, so a failing class
            // is logged and counted while the rest still apply.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }

                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                    ok++;
                }
                catch (Exception e)
                {
                    fail++;
                    Log.LogError($"Patch {type.Name} failed: {e.GetBaseException().Message}");
                }
            }

            Log.LogInfo($"Patches: {ok} OK, {fail} failed");
        }

        void Update()
        {
            try
            {
                if (RunManager.instance != null)
                {
                    Network.StatsSync.Tick();
                }
            }
            catch (Exception e)
            {
                Errors.Report("StatsSync.Tick", e);
            }

            // This is a separate try block, so an exception from the sync tick does not skip the
            // dump key check.
            try
            {
                if (!Network.StatsSync.Dormant && PluginConfig.DumpKey.Value.IsDown())
                {
                    Tracking.LevelTracker.LogSummary();
                }
            }
            catch (Exception e)
            {
                Errors.Report("F9 dump", e);
            }
        }
    }
}
