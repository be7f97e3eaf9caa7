// dotnet run --project example -- <health> <maxHealth> <level> <seconds> [offline|host|client]
using System;
using System.Globalization;
using HpRegenRebuilt;
using Photon.Pun;
using UnityEngine;

string network = args.Length > 4 ? args[4] : "offline";
PhotonNetwork.InRoom = network != "offline";
PhotonNetwork.IsMasterClient = network == "host";

// The loader's part.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The game's part: the stats, one player, then frames.
var stats = new GameObject("StatsManager").AddComponent<StatsManager>();
StatsManager.instance = stats;
stats.playerUpgradeHealth["76561190000000001"] = int.Parse(args[2]);
var player = new GameObject("Player");
var avatar = player.AddComponent<PlayerAvatar>();
avatar.steamID = "76561190000000001";
var health = player.AddComponent<PlayerHealth>();
health.health = int.Parse(args[0]);
health.maxHealth = int.Parse(args[1]);
health.playerAvatar = avatar;
player.AddComponent<PhotonView>();

// A frame of 1/8 s adds up exactly in a float.
const float frame = 0.125f;
for (int i = 0; i < float.Parse(args[3], CultureInfo.InvariantCulture) / frame; i++) GameObject.RunFrame(frame);
Console.WriteLine("Health: " + health.health + "/" + health.maxHealth);
