/*
 * Drives the attribute matrix plug-in end to end through the World fixture and checks its effect
 * on the game objects, the files under Root and Presets, and the log. Each test calls Start,
 * sometimes with seven starting values, then changes coefficients through Cell, Use, config
 * entries or menu presses, and advances frames or levels through Host. An edit made through Cell
 * or a config entry is not seen by the game until a frame runs, so asserts taken before Host.Run
 * still see the old value. Many expected numbers are traced in the comments beside them, so
 * changing a base value or coefficient moves several asserts at once.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Renrozo.AttributeMatrix.Tests;

public class StartTests : World
{
    [Fact]
    public void StartWritesTheBuiltInPresetsInstallsEveryPatchAndLogsLoaded()
    {
        Start();
        // Start has to write both built-in presets and the main config file named after
        // Plugin.Guid.
        Assert.True(File.Exists(Path.Combine(Presets, "Vanilla attributes.cfg")) && File.Exists(Path.Combine(Presets, "Selnovex overhaul.cfg")) && File.Exists(Path.Combine(Root, Plugin.Guid + ".cfg")));
        Assert.Contains("Playtest.26.10.28 loaded: 66 effects, six attributes", Log.ToString());
        Assert.DoesNotContain("Matrix disabled", Log.ToString());
        // These are exact counts per hook key, so changing what a patch matches changes these
        // numbers.
        Assert.Equal((15, 2, 3), (Patches.HookCounts["WeaponScalingMenager.attribute_reads"], Patches.HookCounts["Enemy.GetDamaged.health"], Patches.HookCounts["PlayerHealthController.LateUpdate.health"]));
    }

    [Fact]
    public void TheOldAttributeOverhaulDisablesTheMatrixAndNothingIsScaled()
    {
        // A config that asks for the recommended preset and a registered GUID for the older
        // overhaul are both in place before Start runs.
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, Plugin.Guid + ".cfg"), "[Presets]\nDefaultPreset = Selnovex overhaul\n");
        Chainloader.PluginInfos["local.renrozo.attributeoverhaul"] = new PluginInfo();
        Start(0, 0, 0, 10, 0, 0, 0);
        Assert.Contains("Matrix disabled", Log.ToString());
        Assert.False(Plugin.Ready);
        // 200 is the unscaled value, while the preset named in the file gives 300 in the settings
        // tests, so this shows that nothing was applied.
        Assert.Equal(200, P.maxHealth);
        // No Harmony patch may remain under the plug-in's ID.
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
    }
}

public class SettingsTests : World
{
    [Fact]
    public void ACoefficientEditedInTheMenuAppliesNextFrameAndIsWrittenToTheContextFile()
    {
        Start(0, 0, 0, 10, 0, 0, 0);
        Cell("max_hp", "CON").Value = 2;
        // The edit is not applied until a frame has run.
        Assert.Equal(200, P.maxHealth);
        Host.Run(.1f);
        // 220 is 200 plus the new coefficient 2 times the fourth Start value, 10.
        Assert.Equal(220, P.maxHealth);
        // The edit is also written to slot 0's settings file.
        Assert.Equal(2, PresetFiles.Read(Slot(0)).effects["max_hp"]["CON"]);
    }

    [Fact]
    public void SelectedPresetChosenInTheFileAppliesAtTheNextStartAndAnEditMakesItCustom()
    {
        Start(0, 0, 0, 10, 0, 0, 0);
        // Destroying the component shuts the first instance down, so the second Start reads the
        // edited file.
        UnityEngine.Object.Destroy(Plugin);
        string file = Path.Combine(Root, Plugin.Guid + ".cfg");
        File.WriteAllText(file, File.ReadAllText(file).Replace("SelectedPreset = Vanilla attributes", "SelectedPreset = Selnovex overhaul"));
        Start(0, 0, 0, 10, 0, 0, 0);
        // 300 is 200 plus 10 × 10, the recommended preset's max_hp/CON coefficient, which is also
        // asserted further down.
        Assert.Equal(300, P.maxHealth);
        Assert.Equal(BuiltInPresets.RecommendedName, Entry<string>("Metadata", "AppliedPresetSelection").Value);
        Cell("max_hp", "CON").Value = 11;
        Host.Run(.1f);
        // 310 is 200 + 11 × 10, and because the settings no longer match a named preset, the
        // selection switches to the custom choice.
        Assert.Equal((310f, Plugin.CustomPresetChoice), (P.maxHealth, Entry<string>("Presets", "SelectedPreset").Value));
    }

    [Fact]
    public void DefaultPresetSeedsOnlyCharactersWithoutSavedSettings()
    {
        Start(0, 0, 0, 10, 0, 0, 0);
        // DefaultPreset only seeds a slot that has no saved settings: slot 1 is new and gets 300,
        // while slot 0 was saved by the first Start and comes back at 200.
        Entry<string>("Presets", "DefaultPreset").Value = BuiltInPresets.RecommendedName;
        Host.EnterLevel(1, 0, 0, 10, 0, 0, 0);
        Assert.Equal(300, P.maxHealth);
        Host.EnterLevel(0, 0, 0, 10, 0, 0, 0);
        Assert.Equal(200, P.maxHealth);
    }

    [Fact]
    public void AMissingSelectedPresetIsReportedAndTheSettingsStay()
    {
        Start(0, 0, 0, 10, 0, 0, 0);
        Entry<string>("Presets", "SavePresetAs").Value = "Mine";
        Press("save-preset");
        // The preset is saved and its file deleted before it is selected, so the selection points
        // at a missing file.
        File.Delete(Path.Combine(Presets, "Mine.cfg"));
        Entry<string>("Presets", "SelectedPreset").Value = "Mine";
        Host.Run(.1f);
        Assert.Contains("Selected preset is missing", Log.ToString());
        // The failed selection is logged and the vanilla settings stay active.
        Assert.Equal(BuiltInPresets.VanillaName, Plugin.active.name);
    }

    [Fact]
    public void ALevelLoadsItsSlotCfgElseItsJsonElseTheDefaultAfterSavingTheOutgoingSlot()
    {
        Start(0, 0, 0, 10, 0, 0, 0);
        Cell("max_hp", "CON").Value = 1;
        // Slot 1 gets a cfg file with coefficient 2, and slot 2 gets only a JSON file with
        // coefficient 3.
        var one = Preset.Defaults(true); one.effects["max_hp"]["CON"] = 2; PresetFiles.Write(Slot(1), one);
        var two = Preset.Defaults(true); two.effects["max_hp"]["CON"] = 3; File.WriteAllText(Slot(2, "json"), JsonConvert.SerializeObject(two));
        Host.EnterLevel(1, 0, 0, 10, 0, 0, 0);
        // 220 = 200 + 2 × 10 from slot 1's cfg, and leaving slot 0 writes its coefficient 1 to
        // slot 0's file.
        Assert.Equal(220, P.maxHealth);
        Assert.Equal(1, PresetFiles.Read(Slot(0)).effects["max_hp"]["CON"]);
        Host.EnterLevel(2, 0, 0, 10, 0, 0, 0);
        // 230 comes from slot 2's JSON file, and slot 3 has neither file, so it falls back to the
        // default at 200.
        Assert.Equal(230, P.maxHealth);
        Host.EnterLevel(3, 0, 0, 10, 0, 0, 0);
        Assert.Equal(200, P.maxHealth);
    }

    [Fact]
    public void AnUnusableSlotFileKeepsTheCurrentPreset()
    {
        Start(0, 0, 0, 10, 0, 0, 0);
        Cell("max_hp", "CON").Value = 1;
        // A frame is needed so that 210 (200 + 1 × 10) is in force before the level change.
        Host.Run(.1f);
        // A directory in place of slot 5's file makes that file unreadable.
        Directory.CreateDirectory(Slot(5));
        Host.EnterLevel(5, 0, 0, 10, 0, 0, 0);
        Assert.Contains("Could not load character preset; keeping current preset.", Log.ToString());
        Assert.Equal(210, P.maxHealth);
    }

    [Fact]
    public void MigrationConvertsOlderJsonAndLeavesNewerCfgAlone()
    {
        Start();
        // The same legacy JSON goes to a named preset, to slot 4 and to slot 0, but slot 0 already
        // has a cfg file from Start.
        var old = Preset.Defaults(true); old.name = "Old"; old.effects["max_hp"]["STR"] = 7;
        File.WriteAllText(Path.Combine(Presets, "Old.json"), JsonConvert.SerializeObject(old));
        File.WriteAllText(Slot(4, "json"), JsonConvert.SerializeObject(old));
        File.WriteAllText(Slot(0, "json"), JsonConvert.SerializeObject(old));
        var newer = File.ReadAllBytes(Slot(0));
        File.Delete(Path.Combine(Root, "AttributeScalingMatrix", "active-default.cfg"));
        // The expected count is tied to exactly the files set up above, so adding or removing one
        // changes it.
        Assert.Equal(3, Plugin.MigrateLegacyConfigurations());
        Assert.Equal(7, PresetFiles.Read(Path.Combine(Presets, "Old.cfg")).effects["max_hp"]["STR"]);
        // The migrated slot file records its slot number, so the default -1 would mean the
        // metadata was missing.
        Assert.Equal(4, new BepInEx.Configuration.ConfigFile(Slot(4), false).Bind("Metadata", "CharacterSlot", -1, "").Value);
        // Slot 0's existing cfg must be left byte for byte unchanged.
        Assert.Equal(newer, File.ReadAllBytes(Slot(0)));
        Assert.True(File.Exists(Path.Combine(Root, "AttributeScalingMatrix", "active-default.cfg")));
    }

    [Fact]
    public void ApplyPresetAppliesAndPersistsAValidPresetOnly()
    {
        Start(0, 0, 0, 10, 0, 0, 0);
        Plugin.ApplyPreset(BuiltInPresets.Recommended());
        Assert.Equal(300, P.maxHealth);
        Assert.Equal(10, PresetFiles.Read(Slot(0)).effects["max_hp"]["CON"]);
        Assert.Equal(BuiltInPresets.RecommendedName, Entry<string>("Presets", "SelectedPreset").Value);
        Assert.Contains("Applied preset: Selnovex overhaul", Log.ToString());
        // An unknown attribute column makes the preset invalid, so it throws, and the 300 from the
        // earlier apply stays.
        var bad = Preset.Defaults(true); bad.effects["max_hp"]["Forse"] = 1;
        Assert.Throws<InvalidDataException>(() => Plugin.ApplyPreset(bad));
        Assert.Equal(300, P.maxHealth);
    }
}

public class MenuTests : World
{
    [Fact]
    public void SaveNewPresetWritesTheAppliedSettingsAndRefusesExistingBuiltInAndBadNames()
    {
        Start();
        Cell("max_hp", "STR").Value = 4;
        // The frame applies the edit, so the saved preset can equal the active one.
        Host.Run(.1f);
        Entry<string>("Presets", "SavePresetAs").Value = "Mine";
        Press("save-preset");
        var expected = Plugin.active.Copy(); expected.name = "Mine";
        // Both sides are compared through their JSON, so every serialized field has to match, name
        // included.
        Assert.Equal(JsonConvert.SerializeObject(expected), JsonConvert.SerializeObject(PresetFiles.Read(Path.Combine(Presets, "Mine.cfg"))));
        // Saving again under an existing name throws.
        Assert.Throws<IOException>(() => Press("save-preset"));
        // Built-in names are refused regardless of case, and so is "Original overhaul"; blank
        // names and names with a path part throw ArgumentException.
        foreach (var (name, error) in new[] { ("vanilla ATTRIBUTES", typeof(InvalidOperationException)), ("Original overhaul", typeof(InvalidOperationException)), (" ", typeof(ArgumentException)), ("../Mine2", typeof(ArgumentException)) })
        {
            Entry<string>("Presets", "SavePresetAs").Value = name;
            Assert.Throws(error, () => Press("save-preset"));
        }
    }

    [Fact]
    public void UpdateNamedPresetRewritesAnExistingFileAndKeepsTheOldOneAsBak()
    {
        Start();
        Entry<string>("Presets", "SavePresetAs").Value = "Mine";
        // Update only rewrites an existing file, so it throws before the first save.
        Assert.Throws<FileNotFoundException>(() => Press("update-preset"));
        Press("save-preset");
        Cell("max_hp", "STR").Value = 4;
        // The edit reaches the file without a frame in between.
        Press("update-preset");
        Assert.Equal(4, PresetFiles.Read(Path.Combine(Presets, "Mine.cfg")).effects["max_hp"]["STR"]);
        // The .bak file keeps the earlier contents, in which the coefficient was 0.
        Assert.Equal(0, PresetFiles.Read(Path.Combine(Presets, "Mine.cfg.bak")).effects["max_hp"]["STR"]);
    }

    [Fact]
    public void RefreshOffersAddedFilesAndOpenShowsThePresetFolder()
    {
        Start();
        File.Copy(Path.Combine(Presets, "Selnovex overhaul.cfg"), Path.Combine(Presets, "Shared.cfg"));
        Entry<string>("Presets", "SelectedPreset").Value = "Shared";
        // A name that is not yet in the list is reverted to vanilla until the refresh picks up the
        // copied file.
        Assert.Equal(BuiltInPresets.VanillaName, Entry<string>("Presets", "SelectedPreset").Value);
        Press("refresh-presets");
        Entry<string>("Presets", "SelectedPreset").Value = "Shared";
        Assert.Equal("Shared", Entry<string>("Presets", "SelectedPreset").Value);
        string opened = Path.Combine(Root, "opened.txt");
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", opened);
        // The stubs folder is put first on PATH with a ':' separator, which is the Unix form, and
        // XDG_OPEN_LOG names the file that receives the opened path.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Press("open-preset-folder");
        // The opener is not waited for, so the test polls up to 100 times at 100 ms each until the
        // file has content.
        for (int i = 0; i < 100 && !(File.Exists(opened) && new FileInfo(opened).Length > 0); i++) Thread.Sleep(100);
        Assert.Equal(Presets, File.ReadAllText(opened).Trim());
    }
}

public class ResourceTests : World
{
    [Fact]
    public void MaximumsAreScaledKeptOutOfSavesAndReappliedOnLoadRespecAndUnload()
    {
        Start(0, 0, 0, 10, 10, 0, 0);
        // A null attribute sets a global setting, HPPerCON, rather than a matrix cell.
        Use(("max_hp", "CON", 2), ("max_mana", "INT", 3), ("HPPerCON", null, 12));
        // 240 = 200 + 2 × 10 from CON, and 130 = 100 + 3 × 10 from INT.
        Assert.Equal((240f, 130f), (P.maxHealth, P.maxMana));
        P.SaveGame();
        // Saves hold the unscaled maximums, so save files never carry the plug-in's bonuses.
        Assert.Equal((200f, 100f), (P.saveData.maxHealth, P.saveData.maxMana));
        P.LoadGame();
        Assert.Equal((240f, 130f), (P.maxHealth, P.maxMana));
        new GameObject("Altar").AddComponent<RespecAltar>().Respec();
        // The respec brings the maximums down to 100 and 50.
        Assert.Equal((100f, 50f), (P.maxHealth, P.maxMana));
        P.bs_constitution = 10;
        // A frame is needed before the raised CON shows up in the maximum.
        Host.Run(.1f);
        Assert.Equal(140, P.maxHealth);
        UnityEngine.Object.Destroy(Plugin);
        // Destroying the plug-in takes its health bonus off again.
        Assert.Equal(100, P.maxHealth);
    }

    [Fact]
    public void RegenerationPaysWholeSecondsOnlyWhileAliveUnpausedAndOutOfTransition()
    {
        Start();
        Use(("hp_regen", "STR", 30), ("hp_regen_percent", "STR", 10), ("mana_regen_percent", "STR", 60));
        P.health = 50; P.mana = 0;
        // 2.5 s of frames pays only 2 whole seconds, at 40 health and 30 mana per minute, so
        // health ends at 50 + 80 / 60.
        Host.Run(2.5f);
        Assert.Equal(50 + 40 * 2 / 60f, P.health, 3);
        Assert.Equal(30 * 2 / 60f, P.mana, 3);
        float health = P.health;
        // Time scale 0, then a transition, each pay nothing for 3 s.
        Time.timeScale = 0; Host.Run(3); Time.timeScale = 1;
        P.transition = true; Host.Run(3); P.transition = false;
        Assert.Equal(health, P.health);
        // Health at 0 counts as dead, and dead pays no regeneration.
        P.health = 0; Host.Run(3);
        Assert.Equal(0, P.health);
    }

    [Fact]
    public void PotionsRestoreMore()
    {
        Start();
        Use(("healing_potions", "STR", 20), ("mana_potions", "STR", 40));
        P.health = 10; P.mana = 0;
        var potion = new GameObject("Potion").AddComponent<ResourcePotion>();
        potion.Drink();
        // Drink reads resourceType, so the second call restores mana instead of health.
        potion.resourceType = ResourceType.Mana; potion.Drink();
        Assert.Equal((70f, 35f), (P.health, P.mana));
    }
}

public class IncomingTests : World
{
    [Fact]
    public void HitsLosePercentThenFlatAndGuardShrinksWhatABlockLetsThrough()
    {
        Start();
        Use(("hit_damage_reduction", "STR", 50), ("flat_hit_reduction", "STR", 5));
        // 30 is halved to 15, and 5 flat comes off after that, so 10 is lost and health goes from
        // 100 to 90.
        Host.Health.Damage(30, 0, 0, 0, 0);
        Assert.Equal(90, P.health);
        Use(("guard", "STR", 50));
        Host.Weapon.blocking = true; Host.Weapon.guard = 60;
        Host.Health.Damage(40, 0, 0, 0, 0);
        // With the block and the guard row, the 40 hit costs only 8.
        Assert.Equal(82, P.health);
    }

    [Fact]
    public void StatusBuildupResistanceDurationDamageAndDecayFollowTheirRows()
    {
        Start();
        Use(("poison_buildup_resistance", "STR", 50), ("poison_duration_reduction", "STR", 50), ("poison_damage_reduction", "STR", 50), ("bleed_buildup_decay", "STR", 100), ("burn_duration_reduction", "STR", 100));
        var h = Host.Health;
        h.Damage(0, 100, 0, 200, 0);
        // The poison buildup of 100 is halved to 50.
        Assert.Equal((50f, 0f), (h.poisonLoad, h.burnLoad));
        h.Damage(0, 100, 0, 0, 0);
        Assert.Equal(30, h.poisonLeft);
        h.bleedLoad = 30;
        Host.Run(1);
        // The expected value halves a one-second poison tick of 100 × .77 / 60.
        Assert.Equal(100 - 100 * .77f / 60 * .5f, P.health, 3);
        // With the decay row, bleed drops from 30 to 27 in one second.
        Assert.Equal(27, h.bleedLoad, 3);
    }

    [Fact]
    public void StunFallsAndNativeResistanceFollowTheirRows()
    {
        Start(0, 1, 0, 0, 0, 0, 10);
        Use(("stun_buildup_resistance", "STR", 50), ("fall_detection_threshold", "STR", 3), ("fall_damage_reduction", "STR", 50), ("StatusProtectionPerResistance", null, 3));
        var h = Host.Health;
        h.AddStun(40);
        h.Damage(0, 0, 0, 0, 50);
        // The stun of 40 is halved to 20, and 35 is 50 less 3 percent for each of the 10
        // resistance given as the seventh Start value.
        Assert.Equal((20f, 35f), (h.stunLoad, h.slowLoad));
        Host.Player.transform.position = new Vector3(0, 12, 0);
        Host.Run(3);
        // The 3 s of frames after the move to height 12 count as a fall and cost 5 health.
        Assert.Equal(95, P.health);
        Use(("stun_duration_reduction", "STR", 100));
        float stun = h.stunLoad; h.AddStun(40);
        // With the duration row at 100, a further stun adds nothing.
        Assert.Equal(stun, h.stunLoad);
    }
}

public class OutgoingTests : World
{
    /// <summary>
    /// The hit's ProjectileDamage is destroyed so that later lookups can't find it again; the
    /// weapon hitbox has none, and Destroy returns early on null.
    /// </summary>
    float Hit(Enemy enemy, Collider collider)
    {
        float before = enemy.health; enemy.GetDamaged(collider);
        UnityEngine.Object.Destroy(collider.GetComponent<ProjectileDamage>());
        return before - enemy.health;
    }
    /// <summary>
    /// The component T decides the hit's origin: a plain Collider is shot as an arrow, MagicSpell
    /// makes a spell, and Projectile with UsableItem makes a thrown item.
    /// </summary>
    static GameObject Shot<T>() where T : Component
    {
        var prefab = Engine.Prefab("Projectile"); prefab.AddComponent<T>(); prefab.AddComponent<Collider>(); prefab.AddComponent<ProjectileDamage>();
        return prefab;
    }

    [Fact]
    public void WeaponDamageFollowsTheHitsOrigin()
    {
        Start();
        Use(("weapon_damage", "STR", 10), ("melee_damage", "STR", 10), ("ranged_damage", "STR", 30), ("spell_damage", "STR", 50), ("thrown_damage", "STR", 70));
        var enemy = new GameObject("Enemy").AddComponent<Enemy>();
        Host.Weapon.currentDamage = 10;
        // The results fit 10 × (1 + the rows that apply): 12 for melee (.1 + .1), 14 for ranged
        // (.1 + .3), 15 for a spell (.5) and 17 for a thrown item (.7), so weapon_damage counts
        // only for melee and ranged.
        Assert.Equal(12, Hit(enemy, Host.Weapon.hitbox.GetComponent<Collider>()), 3);
        Host.Weapon.arrowPrefab = Shot<Collider>(); Host.Weapon.Shoot();
        Assert.Equal(14, Hit(enemy, Spawned<ProjectileDamage>().GetComponent<Collider>()), 3);
        var spell = Shot<MagicSpell>(); Host.Player.Cast(spell, 5);
        Assert.Equal(15, Hit(enemy, Spawned<ProjectileDamage>().GetComponent<Collider>()), 3);
        var bomb = Shot<Projectile>(); bomb.AddComponent<UsableItem>(); Host.Player.UseItem(bomb);
        Assert.Equal(17, Hit(enemy, Spawned<ProjectileDamage>().GetComponent<Collider>()), 3);
    }

    [Fact]
    public void WeaponScalingRowsAndFlatDamageAddToTheGrades()
    {
        Start(0, 10, 0, 0, 0, 0, 0);
        var w = Host.Weapon; w.strGrade = 2; w.currentLoad = .5f;
        w.Attack();
        // The grades alone give 10.
        Assert.Equal(10, w.currentDamage);
        Use(("STRWeaponScaling", null, 2), ("str_weapon_scaling", "STR", .5f), ("flat_weapon_damage", "STR", .4f));
        w.Attack();
        // The three rows together add 9.5 to the 10.
        Assert.Equal(19.5f, w.currentDamage, 3);
    }

    [Fact]
    public void PeakMultiplierAndWindowFollowTheirRows()
    {
        Start();
        var w = Host.Weapon; w.currentLoad = 1; w.loadTime = .3f;
        w.Attack();
        Assert.Equal(10, w.currentDamage);
        Use(("peak_window_seconds", "STR", .1f), ("peak_multiplier", "STR", .3f));
        w.Attack();
        // 15 shows that the full-load hit fell inside the widened window and got the raised
        // multiplier.
        Assert.Equal(15, w.currentDamage, 3);
    }

    [Fact]
    public void OutgoingBuildupAndPoiseDamageGrowButIceDoesNot()
    {
        Start();
        Use(("outgoing_buildup", "STR", 50), ("poise_damage", "STR", 50));
        var enemy = new GameObject("Enemy").AddComponent<Enemy>();
        var w = Host.Weapon; w.statusType = StatusType.Poison; w.statusDamage = 10;
        enemy.GetDamaged(w.hitbox.GetComponent<Collider>());
        // 15 is the status buildup of 10 raised by half, and poise loses the same 15, from 100 to
        // 85.
        Assert.Equal((15f, 85f), (enemy.poisonLoad, enemy.poise));
        w.statusType = StatusType.Ice; enemy.burnLoad = 20;
        enemy.GetDamaged(w.hitbox.GetComponent<Collider>());
        // Ice reduces burn by its unscaled 10, not by 15.
        Assert.Equal(10, enemy.burnLoad);
    }

    [Fact]
    public void MeleeReachStretchesTheHitboxAndComesBack()
    {
        Start();
        var hitbox = Host.Weapon.hitbox.transform; hitbox.localPosition = new Vector3(0, 0, 1); hitbox.localScale = new Vector3(1, 1, 2);
        Use(("melee_reach", "STR", 50));
        Host.Run(.1f);
        // A depth scale of 2 stretches to 3, and the local offset moves from 1 to .5.
        Assert.Equal((3f, .5f), (hitbox.localScale.z, hitbox.localPosition.z));
        // An empty Use removes the reach row, so a frame puts the hitbox back.
        Use();
        Host.Run(.1f);
        Assert.Equal((2f, 1f), (hitbox.localScale.z, hitbox.localPosition.z));
    }
}

public class MovementTests : World
{
    [Fact]
    public void MovementJumpLungeBackstepAndInteractionFollowTheirRows()
    {
        Start();
        Use(("all_movement", "STR", 25), ("walk_speed", "STR", 25), ("jump_strength", "STR", 20), ("lunge_distance", "STR", 50), ("backstep_distance", "STR", 100), ("interaction_distance", "STR", 20));
        var pl = Host.Player; pl.move = 1;
        // The state flags are never reset, so each speed is measured with all the earlier flags
        // still set, and crouching comes last.
        foreach (var (state, speed) in new (Action, float)[] { (() => { }, 6), (() => pl.running = true, 7.5f), (() => pl.sprinting = true, 10), (() => pl.crouching = true, 2.5f) })
        {
            state(); float z = pl.transform.position.z;
            Host.Run(1);
            Assert.Equal(speed, pl.transform.position.z - z, 2);
        }
        pl.move = 0; pl.Jump();
        // With move at 0, only the vertical velocity is checked.
        Assert.Equal(6, pl.verticalVelocity, 3);
        float start = pl.transform.position.z; Host.Weapon.currentLoad = 1; Host.Weapon.Attack();
        Assert.Equal(start + 3, pl.transform.position.z, 3);
        Host.Weapon.Block();
        // The backstep row at 100 moves the player back exactly the length of the lunge.
        Assert.Equal(start, pl.transform.position.z, 3);
        // These two checks bracket the widened interaction range between 3.5 and 3.7.
        Assert.True(pl.CanInteract(3.5f) && !pl.CanInteract(3.7f));
    }
}

public class SpellTests : World
{
    [Fact]
    public void CastSpeedAndManaEfficiencyDivideTimeAndCost()
    {
        Start();
        Use(("spell_cast_speed", "STR", 100), ("spell_mana_efficiency", "STR", 100), ("weapon_ability_mana", "STR", 100));
        var spell = Engine.Prefab("Spell"); spell.AddComponent<MagicSpell>();
        Host.Player.Cast(spell, .4f);
        // These mana readings pin the halved cast time and costs together, so changing one row
        // moves several asserts.
        Assert.Equal(50, P.mana);
        Host.Player.Cast(spell, .6f);
        Assert.Equal(45, P.mana);
        Host.Weapon.SwordMagic();
        Assert.Equal(35, P.mana);
    }

    [Fact]
    public void SpellDurationsAndRangesFollowTheirRows()
    {
        Start();
        Use(("buff_duration", "STR", 50), ("offensive_duration", "STR", 100), ("summon_duration", "STR", 200), ("spell_targeting_range", "STR", 50));
        // Builds a spell prefab with zero mana cost and the given duration, casts it, runs one
        // frame so the copy's Start runs, then returns the spawned T.
        T Cast<T>(float duration = 10) where T : Component
        {
            var prefab = Engine.Prefab("Spell"); var spell = prefab.AddComponent<MagicSpell>(); spell.spellDuration = duration; spell.manaCost = 0; prefab.AddComponent<T>();
            Host.Player.Cast(prefab, 5); Host.Run(.1f);
            return Spawned<T>();
        }
        // 10 with the buff row at 50 gives 15.
        Assert.Equal(15, Cast<LightSpell>().GetComponent<MagicSpell>().spellDuration);
        var cloud = Cast<ParticleDestoryer>();
        // 10 with the offensive row at 100 gives 20, while destroyTime stays at 10.
        Assert.Equal((20f, 10f), (cloud.GetComponent<MagicSpell>().spellDuration, cloud.destroyTime));
        var projectile = Cast<ProjectileSpell>();
        Assert.Equal((15f, 4.5f), (projectile.GetComponent<MagicSpell>().spellDuration, projectile.customLifeTime));
        // The laser's length of 15 follows the range row at 50.
        Assert.Equal(15, Cast<Laser>().length);
        Assert.Equal(3, Cast<AirCut>().travelled, 3);
        // The cloud is removed so that the next ParticleDestoryer found is the turret's copy.
        UnityEngine.Object.Destroy(cloud.gameObject);
        var turret = Engine.Prefab("Turret"); turret.AddComponent<ParticleDestoryer>().destroyTime = 4;
        var spawner = Engine.Prefab("Spell"); spawner.AddComponent<MagicSpell>().manaCost = 0; spawner.AddComponent<TurretSummonSpawner>().turret = turret;
        Host.Player.Cast(spawner, 5); Host.Run(.1f);
        // With the summon row at 200, a destroyTime of 4 becomes 12.
        Assert.Equal(12, Spawned<ParticleDestoryer>().destroyTime);
        Cast<Powders>(9999);
        Assert.Equal(44.9f, Host.Weapon.buffTime, 3);
    }
}

public class RewardTests : World
{
    /// <summary>
    /// Awake runs once for each loot copy that drops, and not for the prefab itself, since prefabs
    /// get no messages.
    /// </summary>
    public class Dropped : MonoBehaviour { public static int Count; void Awake() => Count++; }

    [Fact]
    public void KillsGiveMoreXpGoldAndBonusLootRolls()
    {
        Start();
        Use(("xp_gain", "STR", 50), ("gold_gain", "STR", 50), ("bonus_loot", "STR", 100));
        var coins = Engine.Prefab("Coins"); coins.AddComponent<CoinsDropNew>();
        var loot = Engine.Prefab("Loot"); loot.AddComponent<Dropped>();
        Dropped.Count = 0; Host.Weapon.currentDamage = 100;
        for (int i = 0; i < 20; i++)
        {
            // All drop tiers are 0, so the tier-3 loot can roll on every kill.
            var enemy = new GameObject("Enemy").AddComponent<Enemy>(); enemy.coinPrefab = coins; enemy.dropReqTiers = new[] { 0, 0, 0 }; enemy.dropTier3 = new[] { loot };
            enemy.GetDamaged(Host.Weapon.hitbox.GetComponent<Collider>());
        }
        // 20 kills give 600, that is, 30 each.
        Assert.Equal(600, P.exp);
        Assert.Equal(15, Spawned<CoinsDropNew>().goldValue);
        // Drops are random, so only a range is checked: bonus rolls can give up to 40 drops for 20
        // kills.
        Assert.InRange(Dropped.Count, 1, 40);
    }

    [Fact]
    public void TheEyesRadiusFollowsSecretRadius()
    {
        Start(0, 0, 0, 0, 10, 0, 0);
        Host.Run(.1f);
        // The fifth Start value, 10, gives a radius of .5 before the row is set.
        Assert.Equal(.5f, Host.Eye.auraCollider.radius);
        Use(("secret_radius", "INT", .05f));
        Host.Run(.1f);
        // .75 = .5 × (1 + .05 × 10).
        Assert.Equal(.75f, Host.Eye.auraCollider.radius, 3);
    }
}
