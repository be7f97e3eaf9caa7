// Runs the plugin as the example does. The tests share static state (the network, the stats, the
// settings, the live objects), so they stay in this one class, which xunit runs one test at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using HpRegenRebuilt;
using Photon.Pun;
using UnityEngine;
using Xunit;

public sealed class RegenTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, made current in the constructor, so the settings
    /// file a Load writes never carries over to the next test.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly List<GameObject> made = new List<GameObject>();
    /// <summary>
    /// Collects Console output, where the logger stub writes, so tests can look for the plugin's
    /// messages.
    /// </summary>
    readonly StringWriter log = new StringWriter();

    public RegenTests()
    {
        Directory.SetCurrentDirectory(folder);
        Console.SetOut(log);
        // These flags are static and a test may set them, so each test starts offline and not as
        // host.
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
    }

    public void Dispose()
    {
        made.ForEach(UnityEngine.Object.Destroy);
        // Each Awake patches again; the next test starts as a fresh game.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Directory.Delete(folder, true);
    }

    GameObject Make(string name)
    {
        // Every object goes through here so Dispose can destroy it; Player also reads the count to
        // build ids.
        made.Add(new GameObject(name));
        return made[made.Count - 1];
    }

    // The loader adds the plugin, then the game makes its stats.
    void Load()
    {
        Make("BepInEx_Manager").AddComponent<Plugin>();
        StatsManager.instance = Make("StatsManager").AddComponent<StatsManager>();
    }

    PlayerHealth Player(int health, int level = 3)
    {
        var player = Make("Player");
        var avatar = player.AddComponent<PlayerAvatar>();
        // made.Count grows with every object, so each player gets its own steamID and so its own
        // entry in the upgrade table.
        avatar.steamID = "player" + made.Count;
        StatsManager.instance.playerUpgradeHealth[avatar.steamID] = level;
        var target = player.AddComponent<PlayerHealth>();
        target.health = health;
        target.maxHealth = 100;
        target.playerAvatar = avatar;
        player.AddComponent<PhotonView>();
        return target;
    }

    // Frames of 1/8 s; the first runs Start, so an interval of n s ends after n s and one frame.
    static void Run(float seconds)
    {
        // Run(0.125f) is one frame and Run(20.125f) is 161 frames, which reaches the first pulse
        // at the default interval.
        for (int i = 0; i < seconds * 8; i++) GameObject.RunFrame(0.125f);
    }

    [Fact]
    public void LoadWritesDefaultSettingsAndTakesAnEditedInterval()
    {
        Load();
        var file = Path.Combine("BepInEx", "config", "prinolix.hpregen.cfg");
        var text = File.ReadAllText(file);
        Assert.Contains("[HP regeneration]", text);
        Assert.Contains("IntervalSeconds = 20", text);
        Assert.Contains("BaseHeal = 1", text);
        Assert.Contains("HealPerHealthUpgrade = 1", text);
        // Edits the three values as a user would; the second Load reads them back from the file.
        File.WriteAllText(file, text.Replace("IntervalSeconds = 20", "IntervalSeconds = 5").Replace("BaseHeal = 1", "BaseHeal = 2").Replace("HealPerHealthUpgrade = 1", "HealPerHealthUpgrade = 3"));
        Load();
        var player = Player(50);
        Run(5);
        Assert.Equal(50, player.health);
        Run(0.125f);
        // Five seconds and one frame give one pulse: BaseHeal 2 plus 3 per level at level 3 is 2 +
        // 3 × 3 = 11, so 50 becomes 61.
        Assert.Equal(61, player.health);
    }

    [Fact]
    public void RepeatedStartKeepsOneTimer()
    {
        Load();
        var player = Player(50);
        Run(0.125f);
        // Calls Start a second time after the first frame; the later check for 54 allows only one
        // pulse of 4 by 20 s and one frame.
        typeof(PlayerHealth).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, null);
        Run(20);
        Assert.Equal(54, player.health);
    }

    [Fact]
    public void OfflinePulseHealsBasePlusLevelUpToMax()
    {
        Load();
        var player = Player(50);
        var nearlyFull = Player(98);
        Run(20);
        Assert.Equal(50, player.health);
        Run(0.125f);
        // At default settings and level 3 a pulse is 1 + 3 × 1 = 4; the player at 98 gets only 2,
        // as the log line shows, and stops at maxHealth.
        Assert.Equal(54, player.health);
        Assert.Equal(100, nearlyFull.health);
        Assert.Contains("Regen: +2 HP.", log.ToString());
    }

    [Fact]
    public void InRoomOnlyTheHostHealsThroughTheRpc()
    {
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
        Load();
        var player = Player(50);
        var rpc = player.gameObject.AddComponent<RpcCounter>();
        Run(20.125f);
        Assert.Equal(54, player.health);
        // The host heals once and sends one UpdateHealthRPC to the player's object.
        Assert.Equal(1, rpc.calls);
        PhotonNetwork.IsMasterClient = false;
        // Once this client is no longer host, two more intervals pass with no healing.
        Run(40);
        Assert.Equal(54, player.health);
    }

    [Fact]
    public void DestroyedPlayerIsHealedNoMore()
    {
        Load();
        var gone = Player(50);
        var destroyed = Player(50);
        Run(20.125f);
        UnityEngine.Object.Destroy(gone.gameObject);
        // One player loses its whole object, the other only its PlayerHealth component; neither
        // may be healed again.
        UnityEngine.Object.Destroy(destroyed);
        Run(40);
        Assert.Equal(54, gone.health);
        Assert.Contains("Regen stopped for a destroyed player avatar.", log.ToString());
    }

    [Fact]
    public void PulseSkipsFullOrDisabledAndFallsBackToBaseHeal()
    {
        Load();
        var full = Player(100);
        var disabled = Player(50);
        disabled.playerAvatar.isDisabled = true;
        var negative = Player(50, -2);
        var unknown = Player(50);
        unknown.playerAvatar.steamID = "unknown";
        var upgraded = Player(50);
        Run(20.125f);
        // With no StatsManager, the second pulse has no upgrade level to read.
        StatsManager.instance = null;
        Run(20);
        // The full player is never logged as healed by 0, and the disabled one is not healed at
        // all.
        Assert.DoesNotContain("+0 HP", log.ToString());
        Assert.Equal(50, disabled.health);
        // Two pulses pass: a level of -2 and an id missing from the upgrade table each give only
        // BaseHeal 1 per pulse, while the upgraded player gets 4 and then 1.
        Assert.Equal(52, negative.health);
        Assert.Equal(52, unknown.health);
        Assert.Equal(55, upgraded.health);
    }

    // Counts the RPCs that reach the player's object.
    sealed class RpcCounter : MonoBehaviour
    {
        public int calls;

        void UpdateHealthRPC(int health, int maxHealth, bool effect, bool hurt)
        {
            calls++;
        }
    }
}
