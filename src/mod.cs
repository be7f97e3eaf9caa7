/*
 * A BepInEx plugin that restores player health at a fixed interval. On load it binds three config
 * values and applies Harmony patches. A postfix on PlayerHealth.Start attaches a RegenUpdater to
 * the same GameObject, or reuses one already there. Each updater adds up frame time and, once the
 * configured interval has passed, heals by a base amount plus a bonus for each Health upgrade
 * level read from StatsManager. Game fields are read by reflection, and a missing field reads as
 * null, zero or false.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HpRegenRebuilt
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "prinolix.hpregen";
        public const string Name = "HP Regen by Prinolix";
        public const string Version = "1.0.1";
        internal static ConfigEntry<float> Interval;
        internal static ConfigEntry<int> BaseHeal;
        internal static ConfigEntry<int> PerUpgrade;
        internal static ManualLogSource Log;

        void Awake()
        {
            // The interval is read again every frame, so a changed value takes effect on the next
            // check.
            Interval = Config.Bind("HP regeneration", "IntervalSeconds", 20f, new ConfigDescription("Seconds between healing pulses.", new AcceptableValueRange<float>(1f, 300f)));
            BaseHeal = Config.Bind("HP regeneration", "BaseHeal", 1, new ConfigDescription("HP restored every pulse.", new AcceptableValueRange<int>(0, 1000)));
            PerUpgrade = Config.Bind("HP regeneration", "HealPerHealthUpgrade", 1, new ConfigDescription("Extra HP per Health upgrade.", new AcceptableValueRange<int>(0, 1000)));
            Log = Logger;
            // PatchAll finds the [HarmonyPatch] classes in this assembly, which installs
            // PlayerHealthStartPatch.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(Name + " " + Version + " loaded; PlayerHealth startup hook installed.");
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Start")]
    static class PlayerHealthStartPatch
    {
        /// <summary>
        /// Reusing an existing updater keeps two timers from stacking on one object if Start runs
        /// again.
        /// </summary>
        static void Postfix(PlayerHealth __instance)
        {
            if (__instance == null) return;
            var updater = __instance.gameObject.GetComponent<RegenUpdater>();
            if (updater == null) updater = __instance.gameObject.AddComponent<RegenUpdater>();
            updater.Initialize(__instance);
        }
    }

    sealed class RegenUpdater : MonoBehaviour
    {
        PlayerHealth player;
        float elapsed;
        bool announced;

        internal void Initialize(PlayerHealth value)
        {
            player = value;
            Plugin.Log.LogInfo("Regen attached to " + value.name + ".");
        }

        void Update()
        {
            // In a Photon room only the master client runs the timer, so each pulse is applied
            // once and then broadcast; outside a room every instance runs.
            if (player == null || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)) return;
            if (!announced) { announced = true; Plugin.Log.LogInfo("Regen timer is running."); }
            elapsed += Time.deltaTime;
            // With a 20 s interval, elapsed grows by each frame's delta until it reaches 20 and
            // then resets to zero; any time past 20 is dropped.
            if (elapsed < Plugin.Interval.Value) return;
            elapsed = 0f;
            Heal();
        }

        void Heal()
        {
            var avatar = Field(player, "playerAvatar");
            if (avatar == null || Bool(avatar, "isDisabled")) return;
            int current = Int(player, "health"), max = Int(player, "maxHealth");
            // This also returns when both fields are missing, since 0 >= 0.
            if (current >= max) return;
            int upgrade = HealthLevel(ReadString(avatar, "steamID"));
            // With base 1, per-upgrade 1 and level 3 the amount is 4; at 98/100 the target is
            // min(100, 102) = 100, so 2 HP is gained.
            int amount = Plugin.BaseHeal.Value + Plugin.PerUpgrade.Value * upgrade;
            int target = Math.Min(max, current + amount);
            var view = player.gameObject.GetComponent<PhotonView>();
            // The RPC sends the absolute target and max to all clients; without a room or a
            // PhotonView, Heal is called with the difference instead.
            if (PhotonNetwork.InRoom && view != null)
                view.RPC("UpdateHealthRPC", RpcTarget.All, target, max, false, false);
            else player.Heal(target - current, false);
            Plugin.Log.LogInfo("Regen: +" + (target - current) + " HP.");
        }

        static int HealthLevel(string id)
        {
            var manager = StaticField(typeof(StatsManager), "instance");
            var levels = manager == null ? null : Field(manager, "playerUpgradeHealth") as Dictionary<string, int>;
            int level;
            // A negative level counts as zero, and a missing manager, dictionary, id or entry
            // gives 0.
            return levels != null && id != null && levels.TryGetValue(id, out level) ? Math.Max(0, level) : 0;
        }

        static object Field(object target, string name)
        {
            if (target == null) return null;
            // Public and non-public instance fields are matched by exact name; when nothing
            // matches, null is returned rather than an exception.
            var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(target);
        }

        static object StaticField(Type type, string name)
        {
            var field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(null);
        }

        static int Int(object target, string name)
        {
            var value = Field(target, name);
            // A missing or non-int value reads as 0.
            return value is int ? (int)value : 0;
        }

        static bool Bool(object target, string name)
        {
            var value = Field(target, name);
            return value is bool && (bool)value;
        }

        static string ReadString(object target, string name)
        {
            return Field(target, name) as string;
        }
    }
}
