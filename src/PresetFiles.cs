using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;

namespace Renrozo.AttributeMatrix;
/// <summary>
/// Preset files: a .cfg in the settings file's layout, or an older .json with Preset's own field names.
/// </summary>
public static class PresetFiles
{
    /// <summary>The preset's .cfg, else its .json, matched without regard to case; null when there is none.</summary>
    public static string FindNamed(string folder,string name)
        =>new[]{"*.cfg","*.json"}.Select(pattern=>Directory.GetFiles(folder,pattern).FirstOrDefault(f=>string.Equals(Path.GetFileNameWithoutExtension(f),name,StringComparison.OrdinalIgnoreCase))).FirstOrDefault(f=>f!=null);
    /// <summary>A .json fills in what it lacks from the Vanilla attributes template.</summary>
    public static Preset Read(string path)
    {
        if(!Path.GetExtension(path).Equals(".json",StringComparison.OrdinalIgnoreCase)) return new StandardSettings(new ConfigFile(path,false),Preset.Defaults(true),-1).Read();
        var preset=Preset.Defaults(true); JsonConvert.PopulateObject(File.ReadAllText(path),preset); return preset;
    }
    /// <summary>Writes the preset's .cfg; a file it replaces is kept as .cfg.bak.</summary>
    public static void Write(string path,Preset preset)
    {
        if(File.Exists(path)) File.Copy(path,path+".bak",true);
        StandardSettings.Open(path,preset,-1).Write(preset,-1,true,true,false);
    }
    /// <summary>The .cfg path for a preset name; refuses a name that is empty or would leave the folder.</summary>
    public static string SafeConfigFile(string folder,string name)
    {
        string root=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),file=Path.GetFullPath(Path.Combine(root,name+".cfg"));
        if(string.IsNullOrWhiteSpace(name)||Path.GetDirectoryName(file)!=root) throw new ArgumentException("Choose a preset name that is not empty and has no folder in it: \""+name+"\".");
        return file;
    }
}
