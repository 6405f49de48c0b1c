/*
 * Defines the mod's built-in attribute presets and keeps a preset folder stocked with them.
 * Recommended builds the curated preset by starting from the default config, restoring vanilla
 * weapon scaling, setting individual row/column cells, and then validating. EnsureFiles first
 * moves retired-name .cfg and .json files into a sibling "retired-presets" folder. It then writes
 * the default and Recommended presets wherever no file with their name exists. An existing
 * Recommended .cfg is rewritten only when IsPreviousRecommended finds its contents identical to an
 * earlier release, so user-edited copies are left alone.
 */
using System;
using System.IO;
using System.Linq;

namespace Renrozo.AttributeMatrix;
public static class BuiltInPresets
{
    public const string RecommendedName = "Selnovex overhaul";
    public const string VanillaName     = "Vanilla attributes";
    /// <summary>The retired pre-reorganization name (case-insensitive when comparing).</summary>
    public const string RetiredName     = "Original overhaul";

    /// <summary>
    /// Ordinal, case-insensitive comparison, so "original OVERHAUL" also counts as retired.
    /// </summary>
    public static bool IsRetired(string name) => string.Equals(name, RetiredName, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>True for the names this mod may overwrite: Vanilla and Recommended.</summary>
    public static bool IsBuiltIn(string name) => string.Equals(name, VanillaName, System.StringComparison.OrdinalIgnoreCase) || string.Equals(name, RecommendedName, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>The curated Selnovex overhaul preset. Optional and never selected automatically.</summary>
    public static Preset Recommended() {
        var p = Preset.Defaults(defaultConfig:true);
        // Local helper that indexes effects by row id, then by attribute column, writing into the
        // preset being built here.
        void Cell(string row, string column, float value) { p.effects[row][column] = value; }
        p.name = RecommendedName;
        p.description = "Optional Selnovex recommended playtest overhaul. STR damage; DEX mobility/casting; INT exploration; Force spellcasting; Resistance recovery; CON resource reserves. Retains vanilla weapon scaling. Select and Apply explicitly; never enabled automatically.";
        // Vanilla effects are reset to their default config before the three weapon-scaling
        // entries are set to 1, which keeps vanilla weapon scaling.
        p.vanillaEffects = VanillaEffects.Defaults(defaultConfig:true);
        p.vanillaEffects["STRWeaponScaling"] = 1f;
        p.vanillaEffects["DEXWeaponScaling"] = 1f;
        p.vanillaEffects["INTWeaponScaling"] = 1f;
        Cell("all_movement", "DEX", 0.05f);
        Cell("max_hp", "CON", 10f); Cell("max_mana", "CON", 20f);
        Cell("xp_gain", "INT", 0.30f);
        Cell("summon_duration", "Force", 1f); Cell("stun_buildup_decay", "Force", 1f); Cell("spell_targeting_range", "Force", 3f);
        Cell("spell_damage", "STR", 0.30f); Cell("spell_damage", "Force", 0.80f); Cell("spell_cast_speed", "DEX", 0.80f);
        Cell("slow_buildup_decay", "DEX", 1f);
        Cell("secret_radius", "INT", 0.05f);
        Cell("poison_buildup_decay", "Resistance", 1f);
        Cell("peak_window_percent", "DEX", 0.25f); Cell("peak_window_percent", "INT", 0.25f); Cell("peak_multiplier", "STR", 0.002f);
        Cell("outgoing_buildup", "Resistance", 0.30f);
        Cell("weapon_damage", "STR", 0.10f); Cell("ranged_damage", "DEX", 0.05f); Cell("thrown_damage", "DEX", 0.10f);
        Cell("mana_regen", "Resistance", 3f); Cell("hp_regen", "Resistance", 3f); Cell("jump_strength", "STR", 0.05f);
        Cell("guard", "Resistance", 0.50f);
        Cell("gold_gain", "INT", 0.10f);
        Cell("fall_damage_reduction", "DEX", 0.20f); Cell("fall_damage_reduction", "Resistance", 0.30f); Cell("fall_damage_reduction", "CON", 0.50f);
        Cell("burn_buildup_decay", "DEX", 1f);
        Cell("buff_duration", "Force", 0.20f); Cell("buff_duration", "Resistance", 0.40f); Cell("buff_duration", "CON", 0.40f);
        Cell("bonus_loot", "INT", 1f);
        Cell("bleed_buildup_decay", "CON", 1f);
        // Validate runs only after every cell is set, so it checks the finished preset.
        p.Validate(); return p;
    }

    /// <summary>
    /// Ensure the configured preset folder contains an editable copy of each built-in preset — Vanilla and
    /// the curated Recommended. Retired presets are moved aside, and an unmodified earlier Recommended .cfg
    /// is upgraded in place.
    /// Returns the number of files created (0 when none were missing).
    /// </summary>
    public static int EnsureFiles(string folder) {
        Directory.CreateDirectory(folder);
        var created = 0;
        foreach (var file in Directory.GetFiles(folder)) {
            // Matching uses the file name without its extension, so "Original overhaul.cfg" and
            // "original overhaul.json" both qualify.
            if (!IsRetired(Path.GetFileNameWithoutExtension(file))) continue;
            // Retired-name files with any other extension stay in the folder.
            if (Path.GetExtension(file) is not ".cfg" and not ".json") continue;
            // The archive sits beside the preset folder, in its parent directory, not inside it.
            var archive = Path.Combine(Path.GetDirectoryName(folder)!, "retired-presets");
            Directory.CreateDirectory(archive);
            var target = Path.Combine(archive, Path.GetFileName(file));
            // On a name clash the file gets a fresh GUID prefix, for example "<32 hex
            // digits>-Original overhaul.cfg", so earlier archived copies are never overwritten.
            if (File.Exists(target)) target = Path.Combine(archive, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(file));
            File.Move(file, target); // retires the pre-reorganization "Original overhaul" preset.
        }
        foreach (var template in new[] { Preset.Defaults(defaultConfig:true), Recommended() }) {
            var existing = PresetFiles.FindNamed(folder, template.name);
            if (existing is null) {
                PresetFiles.Write(PresetFiles.SafeConfigFile(folder, template.name), template);
                created++;
            } else if (template.name == RecommendedName && Path.GetExtension(existing) == ".cfg" && IsPreviousRecommended(PresetFiles.Read(existing))) {
                PresetFiles.Write(existing, template);
            }
        }
        // Upgrades in place are not counted; only newly written files are.
        return created;
    }

    /// <summary>True when <paramref name="p"/> exactly matches one of the earlier releases of the Recommended preset.</summary>
    public static bool IsPreviousRecommended(Preset p) {
        // One earlier release differs from the current one only in DEX ranged damage, which was
        // 0.10 instead of 0.05.
        var previous = Recommended();
        previous.effects["ranged_damage"]["DEX"] = 0.10f;
        if (ExactlyMatches(previous)) return true;
        // An older release had no STR, weapon, ranged or thrown damage cells and put the peak
        // multiplier on Force (0.002) instead of STR.
        var old = Recommended();
        old.effects["peak_multiplier"]["STR"] = 0f; old.effects["peak_multiplier"]["Force"] = 0.002f;
        old.effects["weapon_damage"]["STR"] = 0f; old.effects["ranged_damage"]["DEX"] = 0f; old.effects["thrown_damage"]["DEX"] = 0f;
        return ExactlyMatches(old);

        // Requires the exact, case-sensitive Recommended name and bitwise-equal float values in
        // every catalog row × preset column and every vanilla row, so any single edit prevents an
        // upgrade.
        bool ExactlyMatches(Preset template) => p.name == RecommendedName
            && Catalog.Rows.All(r => Preset.Columns.All(c => p.effects[r.Id][c] == template.effects[r.Id][c]))
            && VanillaEffects.Rows.All(r => p.vanillaEffects[r.Id] == template.vanillaEffects[r.Id]);
    }
}
