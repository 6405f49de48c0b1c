/*
 * Checks the mod's rule arithmetic (formula values, loot tiers, luck from rings and loot rolls)
 * and its preset handling (validation, safe file names, lookup by name, and upgrading built-in
 * preset files on disk). The file tests work in a fresh temporary folder from Folder and delete it
 * afterwards. LootRollTests inherits World, so each roll runs against a started plug-in and its
 * character progress P.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Renrozo.AttributeMatrix.Tests;

public class RuleTests
{
    /// <summary>
    /// Each call makes its own "matrix-&lt;guid&gt;/presets" folder, so tests share no files; tests
    /// delete the parent folder, not only presets.
    /// </summary>
    static string Folder() { var folder = Path.Combine(Path.GetTempPath(), "matrix-" + Guid.NewGuid().ToString("N"), "presets"); Directory.CreateDirectory(folder); return folder; }

    [Fact]
    public void FormulasFloorCapAndSplitAsTheCatalogSays()
    {
        // Positive values raise the multiplier, 50 giving 1.5, while -150 is floored at 0;
        // Remaining(50) is .5 and Remaining(150) is floored at 0.
        Assert.Equal((1.5f, 0f, .5f, 0f), (Formula.Increase(50), Formula.Increase(-150), Formula.Remaining(50), Formula.Remaining(150)));
        // A tolerance of five decimals allows for float rounding; 1/.4 means Efficiency(150) is
        // 2.5.
        Assert.Equal(.4f, 1 / Formula.Efficiency(150), 5);
        Assert.Equal((.36f, 0f), (Formula.PeakWindow(.05f, 20), Formula.PeakWindow(-1, 0)));
        Assert.Equal((1.25f, 20f), (Formula.SecretRadius(1), Formula.SecretRadius(50)));
        // A value of 75 splits into gates of .5 and .25, 100 into two .5 gates, and a negative
        // value into no gates.
        Assert.Equal(new[] { .5, .25 }, Formula.LootGates(75));
        Assert.Equal(new[] { .5, .5 }, Formula.LootGates(100));
        Assert.Empty(Formula.LootGates(-10));
    }

    [Fact]
    public void TierPicksTheHighestThresholdReachedAndLuckCountsEachRingOnce()
    {
        // Against thresholds 50, 80 and 95, a roll of 49 reaches none (-1) and 80 reaches the
        // second (1) exactly at its threshold.
        Assert.Equal(new[] { -1, 0, 1, 2 }, new[] { 49, 70, 80, 97 }.Select(r => Loot.Tier(r, new[] { 50, 80, 95 })));
        var p = Engine.Prefab("Progress").AddComponent<Progress>();
        Assert.Equal(0, Loot.Luck(p));
        // Two rings at 32 give luck 10, and a third ring at 33 raises it to 35.
        p.ring1 = p.ring3 = 32;
        Assert.Equal(10, Loot.Luck(p));
        p.ring4 = 33;
        Assert.Equal(35, Loot.Luck(p));
    }

    [Fact]
    public void ValidateAcceptsTheRecommendedPresetAndRejectsMisspeltMissingAndNonFiniteEntries()
    {
        BuiltInPresets.Recommended().Validate();
        // Each spoiler breaks the preset in one way: a misspelt column, an unknown row, a missing
        // row or column, a missing vanilla effect, NaN, or infinity.
        foreach (var spoil in new Action<Preset>[] {
            p => p.effects["max_hp"]["Forse"] = 1, p => p.effects["max_hpp"] = p.effects["max_hp"], p => p.effects.Remove("max_hp"), p => p.effects["max_hp"].Remove("STR"),
            p => p.vanillaEffects.Remove("HPPerCON"), p => p.effects["max_hp"]["STR"] = float.NaN, p => p.vanillaEffects["HPPerCON"] = float.PositiveInfinity })
        {
            // A fresh preset for each spoiler keeps one spoiler's change from reaching the next.
            var preset = Preset.Defaults(true); spoil(preset);
            Assert.Throws<InvalidDataException>(preset.Validate);
        }
    }

    [Fact]
    public void SafeConfigFileRefusesEmptyNamesAndNamesThatLeaveTheFolder()
    {
        // Only a path is built here, so the folder need not exist.
        string folder = Path.Combine(Path.GetTempPath(), "presets");
        Assert.Equal(Path.Combine(folder, "My preset.cfg"), PresetFiles.SafeConfigFile(folder, "My preset"));
        foreach (var name in new[] { "", "  ", "../x", "a/b", "/etc/x" }) Assert.Throws<ArgumentException>(() => PresetFiles.SafeConfigFile(folder, name));
    }

    [Fact]
    public void FindNamedPrefersCfgIgnoringCaseAndAnOlderJsonFillsMissingRows()
    {
        string folder = Folder(), json = Path.Combine(folder, "Mine.json"), cfg = Path.Combine(folder, "mine.cfg");
        // The JSON holds only the max_hp row, so reading it must fill in the other rows.
        File.WriteAllText(json, "{\"name\":\"Mine\",\"effects\":{\"max_hp\":{\"STR\":1,\"DEX\":0,\"CON\":0,\"INT\":0,\"Force\":0,\"Resistance\":0}}}");
        // The name lookup ignores case and returns the JSON while no .cfg exists.
        Assert.Equal(json, PresetFiles.FindNamed(folder, "MINE"));
        var preset = PresetFiles.Read(json);
        preset.Validate();
        Assert.Equal(("Mine", 1f, 0f), (preset.name, preset.effects["max_hp"]["STR"], preset.effects["hp_regen"]["STR"]));
        PresetFiles.Write(cfg, preset);
        Assert.Equal(cfg, PresetFiles.FindNamed(folder, "Mine"));
        Assert.Null(PresetFiles.FindNamed(folder, "Other"));
        Directory.Delete(Path.GetDirectoryName(folder), true);
    }

    [Fact]
    public void EnsureFilesRetiresTheOldPresetWritesMissingTemplatesAndUpgradesOnlyAnUnchangedEarlierRecommended()
    {
        string folder = Folder(), retired = Path.Combine(Path.GetDirectoryName(folder), "retired-presets"), file = Path.Combine(folder, "Selnovex overhaul.cfg");
        Directory.CreateDirectory(retired);
        File.WriteAllText(Path.Combine(retired, "original OVERHAUL.cfg"), "archived");
        // The retired folder already has a file with this name, yet afterwards it holds two, so
        // retiring keeps the archived copy.
        File.WriteAllText(Path.Combine(folder, "original OVERHAUL.cfg"), "retired");
        Assert.Equal(2, BuiltInPresets.EnsureFiles(folder));
        Assert.Equal(2, Directory.GetFiles(retired).Length);
        Assert.Equal(0, BuiltInPresets.EnsureFiles(folder));
        // A preset that differs from the recommended one only in DEX for ranged_damage is upgraded
        // to .05.
        var previous = BuiltInPresets.Recommended(); previous.effects["ranged_damage"]["DEX"] = .1f;
        PresetFiles.Write(file, previous);
        BuiltInPresets.EnsureFiles(folder);
        Assert.Equal(.05f, PresetFiles.Read(file).effects["ranged_damage"]["DEX"]);
        // Once max_hp is also changed, the file is left unchanged.
        previous.effects["max_hp"]["CON"] = 99;
        PresetFiles.Write(file, previous);
        BuiltInPresets.EnsureFiles(folder);
        Assert.Equal(99, PresetFiles.Read(file).effects["max_hp"]["CON"]);
        Directory.Delete(Path.GetDirectoryName(folder), true);
    }
}

public class LootRollTests : World
{
    [Fact]
    public void RollSkipsShortTablesFailedGatesMissedTiersAndEmptyTables()
    {
        Start();
        Use(("bonus_loot", "STR", 150));
        var enemy = Engine.Prefab("Enemy").AddComponent<Enemy>(); enemy.dropTier1 = new[] { Engine.Prefab("Loot") }; enemy.dropTier2 = new GameObject[0];
        // The gate and the roll are fixed, the roll applies only when the range starts at 1,
        // spawns are ignored, and the result is the count.
        int Roll(double gate, int roll) => Loot.Roll(enemy, P, () => gate, (min, max) => min == 1 ? roll : 0, (prefab, at) => { });
        // Gate .4 with roll 60 yields 3 drops, while gate .6, roll 30, and roll 85 all yield none.
        Assert.Equal((3, 0, 0, 0), (Roll(.4, 60), Roll(.6, 60), Roll(.4, 30), Roll(.4, 85)));
        // With luck from ring2, the same gate and roll now yield nothing.
        P.ring2 = 33;
        Assert.Equal(0, Roll(.4, 60));
        enemy.dropReqTiers = new[] { 50, 80 };
        Assert.Equal(0, Roll(.4, 60));
    }
}
