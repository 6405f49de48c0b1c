using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace Renrozo.AttributeMatrix;
/// <summary>
/// A preset bound as entries of a BepInEx ConfigFile, so that the mod menu edits them: a section per matrix row
/// ("Category - Effect name", so the file groups by the menu's hierarchy) with a key per attribute column, a Vanilla
/// effects section and a Metadata section. The same layout is the preset .cfg format.
/// </summary>
public sealed class StandardSettings
{
    const string VanillaSection="Vanilla effects",MetadataSection="Metadata";
    readonly ConfigFile file;
    readonly Dictionary<string,Dictionary<string,ConfigEntry<float>>> cells=new();
    readonly Dictionary<string,ConfigEntry<float>> vanilla=new();
    readonly ConfigEntry<string> name,description,version;
    bool muted;
    /// <summary>The save slot the values belong to; -1 when no character is loaded.</summary>
    public ConfigEntry<int> CharacterSlot {get;}
    /// <summary>Raised when a bound entry changes.</summary>
    public event Action Changed;

    /// <summary>Binds every entry, with autosave off so that nothing is written while binding.</summary>
    public StandardSettings(ConfigFile file,Preset defaults,int scope)
    {
        this.file=file; bool autosave=file.SaveOnConfigSet; file.SaveOnConfigSet=false;
        foreach(var e in Catalog.Rows) cells[e.Id]=Preset.Columns.ToDictionary(c=>c,c=>Watch(file.Bind(Section(e),c,defaults.effects[e.Id][c],$"{e.Name}: {e.Unit} per {c} point. {e.Description} {e.Formula}")));
        foreach(var r in VanillaEffects.Rows) vanilla[r.Id]=Watch(file.Bind(VanillaSection,r.Id,defaults.vanillaEffects[r.Id],r.Description));
        name=Watch(file.Bind(MetadataSection,"PresetName",defaults.name??"","The preset these values came from."));
        description=Watch(file.Bind(MetadataSection,"Description",defaults.description??"","What the preset is for."));
        version=Watch(file.Bind(MetadataSection,"CreatedWithVersion",defaults.createdWithVersion??"","The matrix version that wrote the values."));
        CharacterSlot=Watch(file.Bind(MetadataSection,"CharacterSlot",scope,"The save slot these values belong to; -1 is no character."));
        file.SaveOnConfigSet=autosave;
    }
    ConfigEntry<T> Watch<T>(ConfigEntry<T> entry){entry.SettingChanged+=(sender,args)=>{if(!muted)Changed?.Invoke();};return entry;}
    public static string Section(Effect e)=>e.Category+" - "+e.Name;
    /// <summary>Settings in a file of their own; throws before anything changes when the file can't be used.</summary>
    public static StandardSettings Open(string path,Preset defaults,int scope)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using(File.Open(path,FileMode.OpenOrCreate,FileAccess.ReadWrite)){}
        return new StandardSettings(new ConfigFile(path,false),defaults,scope);
    }
    public static bool HasMatrix(string cfgPath)
    {
        if(!File.Exists(cfgPath)) return false;
        var headers=new HashSet<string>(Catalog.Rows.Select(e=>"["+Section(e)+"]"));
        return File.ReadLines(cfgPath).Any(l=>headers.Contains(l.Trim()));
    }
    public Preset Read()=>new(){name=name.Value,description=description.Value,createdWithVersion=version.Value,
        effects=cells.ToDictionary(r=>r.Key,r=>r.Value.ToDictionary(c=>c.Key,c=>c.Value.Value)),vanillaEffects=vanilla.ToDictionary(v=>v.Key,v=>v.Value.Value)};
    /// <summary>
    /// Sets every entry to the preset's values and the slot to scope, then saves once when save is set. metadata also
    /// writes the name, description and version; silent keeps Changed from being raised.
    /// </summary>
    public void Write(Preset preset,int scope,bool save,bool metadata,bool silent)
    {
        bool autosave=file.SaveOnConfigSet; file.SaveOnConfigSet=false; muted=silent;
        try
        {
            foreach(var row in cells) foreach(var cell in row.Value) cell.Value.Value=preset.effects[row.Key][cell.Key];
            foreach(var v in vanilla) v.Value.Value=preset.vanillaEffects[v.Key];
            if(metadata){name.Value=preset.name??"";description.Value=preset.description??"";version.Value=preset.createdWithVersion??"";}
            CharacterSlot.Value=scope;
        }
        finally{file.SaveOnConfigSet=autosave;muted=false;}
        if(save) file.Save();
    }
    /// <summary>The entries and the file as they are now; Restore puts both back.</summary>
    public Snapshot Checkpoint()
    {
        var values=Read(); int scope=CharacterSlot.Value; string path=file.ConfigFilePath; var bytes=File.Exists(path)?File.ReadAllBytes(path):null;
        return new Snapshot{Restore=()=>{Write(values,scope,false,true,true);if(bytes==null)File.Delete(path);else File.WriteAllBytes(path,bytes);}};
    }
    public sealed class Snapshot{public Action Restore;}
}
