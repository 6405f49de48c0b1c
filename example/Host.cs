// The host's part around the plug-in, shared by the start command and the tests: what BepInEx does (the config folder,
// the other installed mods, adding the plug-in) and what the game does (a level with a character and the player).
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Renrozo.AttributeMatrix.Example;

public sealed class Host : IDisposable
{
    readonly GameObject manager = new GameObject("BepInEx_Manager");
    public readonly EyeOfSecretsPassive Eye;
    public Plugin Plugin; public Progress Progress; public FpsController Player; public PlayerHealthController Health; public WeaponUsage Weapon;

    /// <summary>Points BepInEx's config folder at root and loads the other installed mods, as BepInEx does before the matrix.</summary>
    public Host(string root)
    {
        Paths.ConfigPath = Path.GetFullPath(root);
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Eye = manager.AddComponent<EyeOfSecretsPassive>();
        Chainloader.PluginInfos[Plugin.EyeGuid] = new PluginInfo { Instance = Eye };
        Assembly.Load("Renrozo.ModMenu");
    }
    /// <summary>Adds the plug-in to BepInEx's object, which runs its Awake.</summary>
    public Plugin Start() => Plugin = manager.AddComponent<Plugin>();
    /// <summary>Loads "Level 1" with a character of the given attributes in the save slot and the armed player, then loads the game.</summary>
    public void EnterLevel(int slot, params float[] attributes)
    {
        SceneManager.LoadScene("Level 1");
        Progress = new GameObject("Progress").AddComponent<Progress>();
        Progress.currentSaveFile = slot;
        Progress.bs_strength = attributes[0]; Progress.bs_dexterity = attributes[1]; Progress.bs_constitution = attributes[2];
        Progress.bs_intelligenc = attributes[3]; Progress.bs_force = attributes[4]; Progress.bs_resistance = attributes[5];
        var body = new GameObject("Player");
        Health = body.AddComponent<PlayerHealthController>(); Player = body.AddComponent<FpsController>();
        var weapon = new GameObject("Weapon"); weapon.transform.parent = body.transform;
        var hitbox = new GameObject("Hitbox") { tag = "PlayerDamage" }; hitbox.transform.parent = weapon.transform; hitbox.AddComponent<Collider>();
        Weapon = weapon.AddComponent<WeaponUsage>(); Weapon.player = Player; Weapon.hitbox = hitbox; Health.weapon = Weapon;
        Progress.LoadGame();
    }
    /// <summary>Plays the given seconds in frames of 0.1 s.</summary>
    public void Run(float seconds) { for (int i = 0; i < Math.Round(seconds * 10); i++) Engine.Frame(.1f); }
    /// <summary>Quits: every object is destroyed, the plug-in's OnDestroy runs, and the loaded mods are forgotten.</summary>
    public void Dispose() { Engine.Clear(); Chainloader.PluginInfos.Clear(); }
}
