/*
 * Adds timed health regeneration to players. A Harmony postfix on PlayerHealth.Start attaches or
 * reuses a RegenUpdater on the player's object and gives it that PlayerHealth. Each updater adds
 * up frame time and, once the configured interval has passed, heals by the base amount plus the
 * per-upgrade amount times the player's health upgrade level. Game fields are read by reflection,
 * and a missing field reads as null, 0 or false. In a networked room only the master client runs
 * the timer and sends the new health to all clients by RPC; otherwise it calls Heal directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HpRegenRebuilt
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance created in Awake.
        /// </summary>
        public const string Guid = "prinolix.hpregen",
            Name = "HP Regen by Prinolix",
            Version = "1.0.2";

        internal static ConfigEntry<float> Interval;
        internal static ConfigEntry<int> BaseHeal, PerUpgrade;
        internal static ManualLogSource Log;
        void Awake()
        {
            // The interval is declared with a range of 1 to 300 seconds and both heal amounts with
            // 0 to 1000. Values are read through .Value on each frame or pulse, not cached.
            Interval = Config.Bind("HP regeneration", "IntervalSeconds", 20f, new ConfigDescription("Seconds between healing pulses.", new AcceptableValueRange<float>(1, 300)));
            BaseHeal = Config.Bind("HP regeneration", "BaseHeal", 1, new ConfigDescription("HP restored every pulse.", new AcceptableValueRange<int>(0, 1000)));
            PerUpgrade = Config.Bind("HP regeneration", "HealPerHealthUpgrade", 1, new ConfigDescription("Extra HP per Health upgrade.", new AcceptableValueRange<int>(0, 1000)));
            Log = Logger;
            new Harmony(Guid).PatchAll();
            Log.LogInfo(Name + " " + Version + " loaded; PlayerHealth startup hook installed.");
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Start")]
    static class PlayerHealthStartPatch
    {
        static void Postfix(PlayerHealth __instance)
        {
            if (__instance == null) return;
            // Reusing an existing component keeps one updater per object if Start runs again;
            // Initialize only replaces the target.
            var updater = __instance.gameObject.GetComponent<RegenUpdater>();
            if (updater == null) updater = __instance.gameObject.AddComponent<RegenUpdater>();
            updater.Initialize(__instance);
        }
    }

    sealed class RegenUpdater : MonoBehaviour
    {
        PlayerHealth player;
        float elapsed; bool announced;
        internal void Initialize(PlayerHealth value) { player = value; Plugin.Log.LogInfo("Regen attached to " + value.name + "."); }
        void Update()
        {
            // Outside a room InRoom is false, so the local game heals; inside one, only the master
            // client does, so a pulse is applied once.
            if (player == null || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)) return;
            if (!announced)
            {
                announced = true;
                Plugin.Log.LogInfo("Regen timer is running.");
            }
            elapsed += Time.deltaTime;
            if (elapsed < Plugin.Interval.Value) return;
            // The timer resets to zero rather than subtracting the interval, so overshoot is
            // dropped: with a 20 s interval, reaching 20.03 s starts the next count from 0.
            elapsed = 0; Heal(player);
        }
        void OnDestroy() { player = null; }
        void Heal(PlayerHealth target)
        {
            if (target == null) return;
            try
            {
                var avatar = Field(target, "playerAvatar");
                if (avatar == null || Bool(avatar, "isDisabled")) return;
                // If either field is missing, both read 0 and the full-health check below returns.
                int current = Int(target, "health"), maximum = Int(target, "maxHealth");
                if (current >= maximum) return;
                int level = HealthLevel(ReadString(avatar, "steamID"));
                // Example: BaseHeal 1, PerUpgrade 1, level 3 gives 4; with health 98 of 100, final
                // is 100 and the gain is 2.
                int amount = Plugin.BaseHeal.Value + Plugin.PerUpgrade.Value * level;
                int final = Math.Min(maximum, current + amount);
                var view = target.gameObject.GetComponent<PhotonView>();
                // The RPC carries absolute health and maximum, while the local path passes only
                // the difference.
                if (PhotonNetwork.InRoom && view != null) view.RPC("UpdateHealthRPC", RpcTarget.All, final, maximum, false, false);
                else target.Heal(final - current, false);
                Plugin.Log.LogInfo("Regen: +" + (final - current) + " HP.");
            }
            catch (MissingReferenceException) { player = null; Plugin.Log.LogInfo("Regen stopped for a destroyed player avatar."); }
            catch (NullReferenceException) { player = null; Plugin.Log.LogInfo("Regen stopped while a player avatar was changing scenes."); }
        }
        static int HealthLevel(string id)
        {
            object stats = StaticField(typeof(StatsManager), "instance");
            var levels = stats == null ? null : Field(stats, "playerUpgradeHealth") as Dictionary<string, int>;
            // A missing manager, dictionary, id or entry yields level 0, and negative levels are
            // raised to 0.
            int level; return levels != null && id != null && levels.TryGetValue(id, out level) ? Math.Max(0, level) : 0;
        }
        static object Field(object target, string name)
        {
            if (target == null) return null;
            // Matches public and non-public instance fields; an unknown name returns null instead
            // of throwing.
            var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(target);
        }
        static object StaticField(Type type, string name)
        {
            var field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(null);
        }
        static int Int(object target, string name) { var value = Field(target, name); return value is int ? (int)value : 0; }
        static bool Bool(object target, string name) { var value = Field(target, name); return value is bool && (bool)value; }
        static string ReadString(object target, string name) { return Field(target, name) as string; }
    }
}
