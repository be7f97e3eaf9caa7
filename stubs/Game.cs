// Stand-in for the game's own classes that the plugin hooks and reads: the player's health, the
// player's avatar and the upgrade stats. Not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public int health, maxHealth;
    public PlayerAvatar playerAvatar;

    // Hooked by the plugin's Harmony patch.
    void Start()
    {
    }

    public void Heal(int amount, bool effect)
    {
        health = Math.Min(maxHealth, health + amount);
    }

    // Sent to every client with absolute values.
    public void UpdateHealthRPC(int healthNew, int maxHealthNew, bool effect, bool hurt)
    {
        health = healthNew;
        maxHealth = maxHealthNew;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isDisabled;
    public string steamID;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    // Steam id to Health upgrade level.
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
}
