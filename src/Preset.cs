using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Renrozo.AttributeMatrix;
/// <summary>
/// A coefficient matrix (row id -> attribute column -> coefficient per attribute point), the vanilla-effect values and
/// the preset's name, description and version. The field names are the older .json layout too.
/// </summary>
public sealed class Preset
{
    /// <summary>The six attribute columns, in the order of Plugin.Attributes.</summary>
    public static readonly string[] Columns={"STR","DEX","CON","INT","Force","Resistance"};
    public string name,description,createdWithVersion;
    public Dictionary<string,Dictionary<string,float>> effects=new();
    public Dictionary<string,float> vanillaEffects=new();

    /// <summary>The Vanilla attributes template: every row at its catalog cells, vanilla effects at the game's own values.</summary>
    public static Preset Defaults(bool defaultConfig)=>new(){name=BuiltInPresets.VanillaName,description="The game's own attribute behaviour: every coefficient is zero.",createdWithVersion=Plugin.VersionLabel,
        effects=Catalog.Rows.ToDictionary(e=>e.Id,e=>Enumerable.Range(0,Columns.Length).ToDictionary(i=>Columns[i],i=>e.Cells[i])),vanillaEffects=VanillaEffects.Defaults(defaultConfig)};
    /// <summary>C of a row: the sum of attribute × cell over the six columns.</summary>
    public float Total(string id,float[] attributes){var row=effects[id];float sum=0;for(int i=0;i<Columns.Length;i++)sum+=attributes[i]*row[Columns[i]];return sum;}
    public Preset Copy()=>new(){name=name,description=description,createdWithVersion=createdWithVersion,effects=effects.ToDictionary(r=>r.Key,r=>new Dictionary<string,float>(r.Value)),vanillaEffects=new(vanillaEffects)};
    /// <summary>Throws when a row, column or vanilla effect is missing or unknown, or a value is not a finite number.</summary>
    public void Validate()
    {
        string problem=Mismatch("row",Catalog.Rows.Select(r=>r.Id),effects)
            ??effects.Select(r=>Mismatch("column of "+r.Key,Columns,r.Value)).FirstOrDefault(m=>m!=null)
            ??Mismatch("vanilla effect",VanillaEffects.Rows.Select(r=>r.Id),vanillaEffects)
            ??effects.SelectMany(r=>r.Value.Where(c=>!float.IsFinite(c.Value)).Select(c=>r.Key+"."+c.Key)).Concat(vanillaEffects.Where(v=>!float.IsFinite(v.Value)).Select(v=>v.Key)).Select(k=>"not a finite number: "+k).FirstOrDefault();
        if(problem!=null) throw new InvalidDataException("Preset "+name+": "+problem);
    }
    static string Mismatch<T>(string what,IEnumerable<string> expected,Dictionary<string,T> actual)
        =>expected.Where(k=>!actual.ContainsKey(k)).Select(k=>"missing "+what+" "+k).Concat(actual.Keys.Except(expected).Select(k=>"unknown "+what+" "+k)).FirstOrDefault();
}
