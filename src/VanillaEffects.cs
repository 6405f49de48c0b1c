using System.Collections.Generic;
using System.Linq;

namespace Renrozo.AttributeMatrix;
/// <summary>
/// The game's own attribute behaviour that a preset may retune. The weapon scaling and status protection rows are
/// multiples of the game's own (1); the HP and mana rows are the native gain per point (the game's own 10 HP per CON
/// and 5 mana per INT). The defaults change nothing.
/// </summary>
public static class VanillaEffects
{
    public static readonly (string Id,float Default,string Description)[] Rows={
        ("STRWeaponScaling",1f,"Native STR weapon scaling: effective STR points that each actual STR point supplies to the weapon's STR grade. 1 is the game's own."),
        ("DEXWeaponScaling",1f,"Native DEX weapon scaling: effective DEX points that each actual DEX point supplies to the weapon's DEX grade. 1 is the game's own."),
        ("INTWeaponScaling",1f,"Native INT weapon scaling: effective INT points that each actual INT point supplies to the weapon's INT grade. 1 is the game's own."),
        ("StatusProtectionPerResistance",1f,"Native status protection per Resistance point, as a multiple of the game's own (1)."),
        ("HPPerCON",10f,"Native maximum HP per CON point. The game's own is 10; the Maximum HP row adds on top."),
        ("ManaPerINT",5f,"Native maximum mana per INT point. The game's own is 5; the Maximum mana row adds on top.")};
    public static Dictionary<string,float> Defaults(bool defaultConfig)=>Rows.ToDictionary(r=>r.Id,r=>r.Default);
    /// <summary>"str_weapon_scaling" -> "STRWeaponScaling".</summary>
    public static string WeaponKey(string effect)=>effect.Substring(0,3).ToUpperInvariant()+"WeaponScaling";
    /// <summary>
    /// The change to maximum HP (or mana) that the preset's native gain makes against the game's own: with 12 HP per CON
    /// and 5 CON points, +10.
    /// </summary>
    public static float ResourceDelta(Preset preset,float[] attributes,bool mana)
    {
        var row=Rows[mana?5:4]; return attributes[mana?3:2]*(preset.vanillaEffects[row.Id]-row.Default);
    }
}
