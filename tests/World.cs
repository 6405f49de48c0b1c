using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Renrozo.AttributeMatrix.Example;
using Renrozo.ModMenu;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renrozo.AttributeMatrix.Tests;

/// <summary>
/// A fresh config folder and the host of the start command; Start adds the plug-in and enters "Level 1" with a character
/// whose attributes are STR 1 and nothing else unless a test says otherwise, so a cell in the STR column is its row's C.
/// </summary>
public abstract class World : IDisposable
{
    static readonly TextWriter Console0 = Console.Out;
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "matrix-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new();
    protected readonly Host Host;
    protected Plugin Plugin => Host.Plugin;
    protected Progress P => Host.Progress;
    protected string Presets => Path.Combine(Root, "AttributeScalingMatrix", "presets");
    protected string Slot(int n, string ext = "cfg") => Path.Combine(Root, "AttributeScalingMatrix", "characters", $"slot-{n}.{ext}");
    protected World() { Console.SetOut(Log); Host = new Host(Root); }
    protected void Start(int slot = 0, params float[] attributes)
    {
        Host.Start(); Host.EnterLevel(slot, attributes.Length == 6 ? attributes : new float[] { 1, 0, 0, 0, 0, 0 });
        Host.Run(.1f);
    }
    /// <summary>A bound setting, as the mod menu sees it.</summary>
    protected ConfigEntry<T> Entry<T>(string section, string key) => Plugin.SettingsFile.Bind(section, key, default(T), "");
    protected ConfigEntry<float> Cell(string row, string column) => Entry<float>(StandardSettings.Section(Catalog.Rows.First(r => r.Id == row)), column);
    protected static void Press(string action) => ModMenuApi.Press(Plugin.Guid, action);
    /// <summary>Applies the Vanilla template with the given cells (a null column names a vanilla effect), without saving it.</summary>
    protected void Use(params (string Row, string Column, float Value)[] cells)
    {
        var preset = Preset.Defaults(true);
        foreach (var c in cells) if (c.Column == null) preset.vanillaEffects[c.Row] = c.Value; else preset.effects[c.Row][c.Column] = c.Value;
        Plugin.ApplyPreset(preset, false);
    }
    protected static T Spawned<T>() where T : Component => UnityEngine.Object.FindObjectOfType<T>();
    public void Dispose()
    {
        Host.Dispose(); Time.timeScale = 1; Console.SetOut(Console0);
        Directory.Delete(Root, true);
    }
}
