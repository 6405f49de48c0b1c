/*
 * Loads, saves and applies an attribute-driven scaling matrix as a BepInEx plugin. Awake binds
 * settings from a cfg file, seeds the preset folder and builds the preset pickers, installs
 * Harmony patches and registers menu actions through reflection. Each Update flushes queued
 * setting edits into a candidate preset and writes it to both the primary cfg and a per-character
 * or default context file. It then switches context files when the save slot changes and
 * recomputes per-effect totals only when attributes or settings change. Finally it shifts max HP
 * and mana by tracked deltas, so they can be stripped again before saving or unloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Renrozo.AttributeMatrix
{
    /// <summary>
    /// Only one plugin is expected: Awake stores itself in Instance, and the static helpers and
    /// Harmony callbacks reach all state through it.
    /// </summary>
    [BepInPlugin(Guid, "Attribute Scaling Matrix", "26.10.28.0")]
    [BepInProcess("Renrozo.exe")]
    [BepInDependency(EyeGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("local.renrozo.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// CustomPresetChoice is the picker value used when the active values match no preset file
        /// exactly.
        /// </summary>
        public const string Guid="local.renrozo.attributematrix", EyeGuid="local.renrozo.eyeofsecretspassive", VersionLabel="Playtest.26.10.28", CustomPresetChoice="Custom settings";
        public static Plugin Instance;
        public ConfigFile SettingsFile {get;private set;}
        public StandardSettings Settings {get;private set;}
        /// <summary>
        /// primaryScope is the context whose values the primary cfg holds (a save slot, or -1 for
        /// the default context). pendingSettings is set by change events and consumed by
        /// FlushConfigurationChanges.
        /// </summary>
        int primaryScope=-1; bool pendingSettings;
        ConfigEntry<string> savePresetAs,selectedPreset,appliedPresetSelection;
        /// <summary>
        /// syncingPicker is raised while code assigns picker values itself, so PickerChanged does
        /// not mistake those writes for user edits.
        /// </summary>
        List<IDisposable> menuActions=new List<IDisposable>(); string[] pickerChoices; bool syncingPicker;
        /// <summary>
        /// ConfigurationRevision rises on every flush, context switch and persisted ApplyPreset;
        /// ConfigurationApplyCount rises only on flushes.
        /// </summary>
        public long ConfigurationRevision {get;private set;} public long ConfigurationApplyCount {get;private set;}

        void InitializeConfiguration()
        {
            string overrideRoot=Environment.GetEnvironmentVariable("RENROZO_MATRIX_CONFIG_ROOT");
            // A relative override path is resolved against the process working directory.
            string configRoot=string.IsNullOrEmpty(overrideRoot)?Paths.ConfigPath:Path.GetFullPath(overrideRoot);
            Directory.CreateDirectory(configRoot);
            // With an override, a separate cfg is opened under that root instead of the plugin's
            // default Config.
            SettingsFile=string.IsNullOrEmpty(overrideRoot)?Config:new ConfigFile(Path.Combine(configRoot,Guid+".cfg"),false);
            Root=Path.Combine(configRoot,"AttributeScalingMatrix"); PresetFolder=Path.Combine(Root,"presets");
            Directory.CreateDirectory(PresetFolder);
            // Autosave stays off while binding, and the finally block restores it even when a
            // binding step throws.
            bool saveAfterSetting=SettingsFile.SaveOnConfigSet; SettingsFile.SaveOnConfigSet=false;
            try
            {
                // BepInEx 5 writes plugin-owned cfg-manager values alphabetically. Buffer all bindings so
                // the file stays grouped by the MCM hierarchy and every independent edit is not an I/O write.
                var oldShortcut=SettingsFile.Bind("UI","ToggleKey",new KeyboardShortcut(KeyCode.F10),"");
                // Binding and then removing the old UI.ToggleKey entry leaves it out of the
                // definitions this ConfigFile holds for later saves.
                SettingsFile.Remove(oldShortcut.Definition);
                savePresetAs=SettingsFile.Bind("Presets","SavePresetAs","My preset","Custom file name for the MCM Save new preset / Update named preset actions. Apply this name and your coefficient changes before pressing the action. Saving a file does not change the active character settings.");
                // Built-in files are written before BindPresetPickers scans the folder, so the
                // picker lists can include them.
                BuiltInPresets.EnsureFiles(PresetFolder);
                BindPresetPickers();
                Preset clean=Preset.Defaults(true);
                // A cfg with no matrix yet starts from the DefaultPreset file. That entry is bound
                // inside BindPresetPickers, which is why the pickers must be bound first.
                if(!StandardSettings.HasMatrix(SettingsFile.ConfigFilePath)) clean=ReadDefaultPreset();
                Settings=new StandardSettings(SettingsFile,clean,-1);
                active=WithoutRetiredPreset(Settings.Read()); primaryScope=Settings.CharacterSlot.Value;
                // A selection that differs from the last applied one, and is not Custom, was
                // picked but never applied, so the named file replaces the stored coefficients. A
                // missing file throws here, and Awake's catch then disables the plugin.
                if(selectedPreset.Value!=appliedPresetSelection.Value&&selectedPreset.Value!=CustomPresetChoice) active=ReadSelectedPreset();
                syncingPicker=true; selectedPreset.Value=appliedPresetSelection.Value=ChoiceFor(active); syncingPicker=false;
                // Writing before subscribing to Changed on the next line keeps this startup write
                // from queuing a flush.
                Settings.Write(active,primaryScope,true,true,false);
                Settings.Changed+=ConfigurationChanged;
            }
            finally{SettingsFile.SaveOnConfigSet=saveAfterSetting;}
        }

        Preset ReadDefaultPreset()
        {
            // Looks up the DefaultPreset name in the preset folder; if no file has that name, it
            // falls back to the built-in defaults.
            var named=PresetFiles.FindNamed(PresetFolder,defaultPreset.Value); if(named!=null) return PresetFiles.Read(named);
            return Preset.Defaults(true);
        }
        /// <summary>
        /// For example, slot 2 maps to Root/characters/slot-2.cfg, and -1 maps to
        /// Root/active-default.cfg.
        /// </summary>
        string ContextFile(int slot) => slot>=0 ? Path.Combine(Root,"characters","slot-"+slot+".cfg") : Path.Combine(Root,"active-default.cfg");
        /// <summary>
        /// A character context needs a live Progress and an active scene whose name starts with
        /// "Level ". Menus and other scenes use the default context.
        /// </summary>
        static bool CharacterContext(Progress p)=>p&&SceneManager.GetActiveScene().name.StartsWith("Level ",StringComparison.Ordinal);
        /// <summary>
        /// Only flags the change, so several edits within one frame are applied together by a
        /// single flush in Update.
        /// </summary>
        void ConfigurationChanged() => pendingSettings=true;

        public void FlushConfigurationChanges()
        {
            // The flag is cleared before any work, so a flush that throws is not retried until
            // another edit arrives.
            if(!pendingSettings||Settings==null) return; pendingSettings=false;
            // Apply this new generation as a unit. Picking a different base is never warped by pending
            // coefficient edits, and typed coefficients are not overwritten by the selected base.
            Preset candidate=selectedPreset.Value!=appliedPresetSelection.Value&&selectedPreset.Value!=CustomPresetChoice ? ReadSelectedPreset() : Settings.Read();
            candidate.createdWithVersion=VersionLabel;
            PersistConfiguration(candidate,primaryScope);
            // Clearing the flag again means change events raised by the writes above do not
            // schedule a second flush.
            pendingSettings=false; active=candidate; ConfigurationRevision++; ConfigurationApplyCount++; Recalculate();
            // Pushes the new HP and mana deltas onto the live character straight away instead of
            // waiting for the next Update.
            if(Progress.Instance) ApplyResources(Progress.Instance);
        }
        void PersistConfiguration(Preset candidate,int scope)
        {
            // Validation runs before any file is opened, so an invalid candidate changes nothing.
            candidate.Validate();
            // Resolve and validate the character file before mutating session state or the primary
            // generation. Unavailable slot files fail here and leave active settings unchanged.
            var characterSettings=StandardSettings.Open(ContextFile(scope),candidate,scope);
            // Both checkpoints are taken before any write, so the catch below can roll both files
            // back together.
            var oldPrimary=Settings.Checkpoint();
            var oldCharacter=characterSettings.Checkpoint();
            string oldSelection=selectedPreset.Value; string oldAppliedSelection=appliedPresetSelection.Value;
            bool saveAfterSetting=SettingsFile.SaveOnConfigSet; SettingsFile.SaveOnConfigSet=false; syncingPicker=true;
            try
            {
                // The picker shows a template name only when the candidate matches that template's
                // file exactly; otherwise it shows Custom.
                selectedPreset.Value=appliedPresetSelection.Value=ChoiceFor(candidate);
                // The character file is written before the primary cfg. Any throw reverts the
                // picker values, restores both checkpoints (logging restore failures separately)
                // and rethrows.
                characterSettings.Write(candidate,scope,true,false,false);
                Settings.Write(candidate,scope,true,true,false);
            }
            catch{selectedPreset.Value=oldSelection; appliedPresetSelection.Value=oldAppliedSelection;try{oldPrimary.Restore();}catch(Exception e){Logger.LogError("Primary configuration recovery failed: "+e);}try{oldCharacter.Restore();}catch(Exception e){Logger.LogError("Character configuration recovery failed: "+e);}throw;}
            finally{syncingPicker=false;SettingsFile.SaveOnConfigSet=saveAfterSetting;}
            // primaryScope advances only after both writes have succeeded.
            primaryScope=scope;
        }
        void SelectConfiguration(Progress p)
        {
            // The scope is the save slot index inside a level scene, or -1 anywhere else.
            int scope=CharacterContext(p)?p.currentSaveFile:-1;
            // loadedSlot caches the last context selected. Update resets it to int.MinValue when
            // Progress is replaced, which forces a fresh selection.
            if(loadedSlot==scope) return;
            // Flushing first makes sure edits made under the old context land in the old context's
            // files.
            FlushConfigurationChanges();
            if(primaryScope!=scope)
            {
                // The current primary values are saved to the outgoing context before the incoming
                // one is loaded.
                var current=Settings.Read(); PersistConfiguration(current,primaryScope);
                string target=ContextFile(scope);
                // The lookup order is the context cfg, then the legacy JSON file for the same
                // context, then the default preset. For example, scope 3 with only slot-3.json
                // present loads that JSON file.
                var values=File.Exists(target)?PresetFiles.Read(target):scope<0&&File.Exists(Path.Combine(Root,"active-default.json")) ? PresetFiles.Read(Path.Combine(Root,"active-default.json")) : scope>=0&&File.Exists(Path.Combine(Root,"characters","slot-"+scope+".json")) ? PresetFiles.Read(Path.Combine(Root,"characters","slot-"+scope+".json")) : ReadDefaultPreset();
                values=WithoutRetiredPreset(values); PersistConfiguration(values,scope); active=values;
            }
            else active=Settings.Read();
            // derivedDirty forces totals to be recomputed against the new values; pendingSettings
            // is cleared because loading a context is not a user edit.
            loadedSlot=scope; pendingSettings=false; derivedDirty=true; ConfigurationRevision++;
        }

        // Convert old JSON files without replacing an existing, newer cfg generation.
        public int MigrateLegacyConfigurations()
        {
            // JSON files are scanned in both the preset folder and the characters folder. Any file
            // that already has a sibling cfg is skipped.
            int migrated=0; string[] folders={PresetFolder,Path.Combine(Root,"characters")};
            foreach(string folder in folders) if(Directory.Exists(folder)) foreach(string json in Directory.GetFiles(folder,"*.json"))
            {
                string cfg=Path.ChangeExtension(json,".cfg"); if(File.Exists(cfg)) continue;
                var values=PresetFiles.Read(json); int scope=-1;
                // Files whose names start with "slot-" are written with the slot number taken from
                // the name; files without that prefix keep scope -1.
                if(Path.GetFileName(json).StartsWith("slot-",StringComparison.Ordinal)) int.TryParse(Path.GetFileNameWithoutExtension(json).Substring(5),out scope);
                StandardSettings.Open(cfg,values,scope).Write(values,scope,true,true,false); migrated++;
            }
            string rootCfg=Path.Combine(Root,"active-default.cfg");
            // A missing active-default.cfg is also created from the default preset and counted in
            // the returned total.
            if(!File.Exists(rootCfg)) { var values=ReadDefaultPreset(); StandardSettings.Open(rootCfg,values,-1).Write(values,-1,true,true,false); migrated++; }
            return migrated;
        }
        void RegisterMenuActions()
        {
            // The menu API is found by name at runtime, so no compile-time reference is needed; if
            // it is absent, a warning is logged and no actions are added.
            var type=AccessTools.TypeByName("Renrozo.ModMenu.ModMenuApi");
            var register=type==null ? null : AccessTools.Method(type,"RegisterAction");
            if(register==null) { Logger.LogWarning("MCM action API unavailable. Settings remain editable; shared presets can be copied manually."); return; }
            // The sixth parameter of RegisterAction is the options type. One instance is created
            // per action, with Section set to "Presets".
            var optionsType=register.GetParameters()[5].ParameterType;
            void add(string id,string name,Action callback,string description)
            {
                var options=Activator.CreateInstance(optionsType);
                optionsType.GetProperty("Section").SetValue(options,"Presets");
                // The returned handles are kept so that OnDestroy can dispose of them.
                menuActions.Add((IDisposable)register.Invoke(null,new object[]{Guid,id,name,callback,description,options}));
            }
            add("open-preset-folder","Open preset folder",OpenPresetFolder,"Open the shared preset folder in the system file browser. Copy .cfg files here to share/import them.");
            add("refresh-presets","Refresh preset list",RefreshPresets,"Discover added or renamed shared files. Reopen the MCM settings page afterward to use the refreshed choices.");
            add("save-preset","Save new preset",()=>SaveNamedPreset(false),"Save applied settings to Presets.SavePresetAs.cfg. Apply pending MCM edits first. Existing files are protected; saving does not switch the active preset.");
            add("update-preset","Update named preset",()=>SaveNamedPreset(true),"Update the existing custom file named by Presets.SavePresetAs using applied settings. Apply pending MCM edits first. The previous file is retained as .cfg.bak. Built-in templates are protected.");
        }

        public void RefreshPresets() { Directory.CreateDirectory(PresetFolder); RefreshPresetChoices(); }
        public void SaveNamedPreset(bool update)
        {
            // Flushing first means the saved file holds the applied values, not stale ones.
            FlushConfigurationChanges();
            string name=savePresetAs.Value.Trim(); string file=PresetFiles.SafeConfigFile(PresetFolder,name);
            // Built-in and retired names are always refused. Update needs an existing cfg, and a
            // new save needs no file of that name.
            if(BuiltInPresets.IsBuiltIn(name)||BuiltInPresets.IsRetired(name)) throw new InvalidOperationException("Choose a new custom preset name; built-in and retired names are protected.");
            if(update&&!File.Exists(file)) throw new FileNotFoundException("No custom cfg exists with that name. Use Save new preset first.",file);
            if(!update&&PresetFiles.FindNamed(PresetFolder,name)!=null) throw new IOException("That preset already exists. Choose another name or use Update named preset.");
            // Copying keeps the rename and version stamp off the active preset. The refresh adds
            // the new file to the picker choices.
            var preset=active.Copy(); preset.name=name; preset.createdWithVersion=VersionLabel; PresetFiles.Write(file,preset); RefreshPresets();
        }
        void OpenPresetFolder() { Directory.CreateDirectory(PresetFolder); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=PresetFolder,UseShellExecute=true}); }
        /// <summary>
        /// Awake sets enabled to false after a failure, so Ready stays false and every static hook
        /// does nothing.
        /// </summary>
        public static bool Ready => Instance && Instance.enabled && Instance.initialized;
        /// <summary>
        /// Returns the active preset's vanilla-effect value once the plugin is ready, and the
        /// caller's fallback before that.
        /// </summary>
        public static float Native(string id,float fallback) => Ready ? Instance.active.vanillaEffects[id] : fallback;
        public static Preset Current => Instance?.active;
        public string Root; public string PresetFolder; public Preset active;
        Harmony harmony; bool initialized; ConfigEntry<string> defaultPreset;
        /// <summary>
        /// secretScalingEnabled is true when any column of the secret_radius row is nonzero.
        /// hpDelta and manaDelta are the amounts added to max HP and max mana.
        /// </summary>
        bool secretScalingEnabled; float hpDelta, manaDelta;
        /// <summary>
        /// These are static because EyeUpdate is a static Harmony postfix.
        /// </summary>
        static FieldInfo eyeColliderField; static SphereCollider eyeCollider;
        /// <summary>
        /// nextSearch limits player lookups to one every 2 seconds of unscaled time, regenElapsed
        /// carries partial seconds between frames, and previous detects when Progress is replaced.
        /// </summary>
        FpsController player; float nextSearch,regenElapsed; Progress previous;
        bool derivedDirty=true;
        readonly Dictionary<string,float> totals=new Dictionary<string,float>();
        /// <summary>
        /// The snapshot order is strength, dexterity, constitution, intelligence, force,
        /// resistance, the same order Attributes returns.
        /// </summary>
        readonly float[] attributes=new float[6];
        public long RecalculationCount{get;private set;} public long ResourceWriteCount{get;private set;} public long PlayerSearchCount{get;private set;}
        /// <summary>
        /// int.MinValue means no context is loaded yet, which keeps it distinct from the default
        /// context -1.
        /// </summary>
        int loadedSlot=int.MinValue;
        /// <summary>
        /// HP and Mana hold how much this plugin has added to the maxima. LastHP and LastMana hold
        /// the maxima it wrote, and Revision holds the RecalculationCount at that write.
        /// </summary>
        sealed class ResourceDelta{public float HP,Mana,LastHP,LastMana;public long Revision=-1;}
        /// <summary>
        /// The weak table ties each state to its Progress object without keeping that object alive.
        /// </summary>
        ConditionalWeakTable<Progress,ResourceDelta> resources=new ConditionalWeakTable<Progress,ResourceDelta>();
        static ResourceDelta NewResourceState(Progress p)=>new ResourceDelta();

        void Awake()
        {
            Instance=this;
            try
            {
                InitializeConfiguration();
                // If the older attribute plugin is installed, loading stops, so the two do not
                // scale the same stats twice.
                if(Chainloader.PluginInfos.ContainsKey("local.renrozo.attributeoverhaul")) throw new InvalidOperationException("Old AttributeOverhaul is still installed. Remove its DLL before loading the matrix to prevent double scaling.");
                harmony=new Harmony(Guid); Patches.Install(harmony);
                if(Chainloader.PluginInfos.TryGetValue(EyeGuid,out var eye))
                {
                    // The collider field is looked up by reflection on the soft-dependency
                    // plugin's instance. If the field is missing, loading fails instead of
                    // patching blindly.
                    eyeColliderField=AccessTools.Field(eye.Instance.GetType(),"auraCollider");
                    if(eyeColliderField==null) throw new MissingMemberException("Unsupported Eye Passive collider layout.");
                    harmony.Patch(AccessTools.Method(eye.Instance.GetType(),"Update"),postfix:new HarmonyMethod(typeof(Plugin),nameof(EyeUpdate)));
                }
                // initialized is set before Recalculate so that Ready, and with it C, report the
                // fresh totals.
                initialized=true; Recalculate(); RefreshPresets(); RegisterMenuActions();
                SceneManager.activeSceneChanged+=SceneChanged;
                Logger.LogInfo(VersionLabel+" loaded: 66 effects, six attributes. Edit through MCM. Presets: "+PresetFolder);
            }
            catch(Exception e){harmony?.UnpatchSelf();enabled=false;Logger.LogError("Matrix disabled: "+e);}
        }

        /// <summary>
        /// A scene change drops the cached player and collider; setting nextSearch to 0 makes the
        /// next Update search again at once.
        /// </summary>
        void SceneChanged(Scene a,Scene b){player=null;eyeCollider=null;nextSearch=0;regenElapsed=0;}
        public static void RegisterPlayer(FpsController controller){if(Instance)Instance.player=controller;}

        /// <summary>
        /// Returns six zeros when there is no Progress.
        /// </summary>
        public static float[] Attributes(Progress p) => p ? new[]{p.bs_strength,p.bs_dexterity,p.bs_constitution,p.bs_intelligenc,p.bs_force,p.bs_resistance} : new float[6];
        /// <summary>
        /// C returns 0 for unknown ids or before the plugin is ready. Up and Down pass that total
        /// through Formula.Increase and Formula.Remaining.
        /// </summary>
        public static float C(string id)=>Ready&&Instance.totals.TryGetValue(id,out float v)?v:0; public static float Up(string id)=>Formula.Increase(C(id)); public static float Down(string id)=>Formula.Remaining(C(id));

        /// <summary>
        /// Returns true only if some attribute differs from the snapshot, and stores the new values
        /// when it does; a missing Progress reads as all zeros.
        /// </summary>
        bool CaptureAttributes(Progress p)
        {
            float s=p?p.bs_strength:0,d=p?p.bs_dexterity:0,c=p?p.bs_constitution:0,i=p?p.bs_intelligenc:0,f=p?p.bs_force:0,r=p?p.bs_resistance:0;
            if(attributes[0]==s&&attributes[1]==d&&attributes[2]==c&&attributes[3]==i&&attributes[4]==f&&attributes[5]==r) return false;
            attributes[0]=s;attributes[1]=d;attributes[2]=c;attributes[3]=i;attributes[4]=f;attributes[5]=r;return true;
        }
        public void Recalculate() { derivedDirty=true; RecalculateIfChanged(Progress.Instance); }
        public void RecalculateIfChanged(Progress p)
        {
            // CaptureAttributes runs first on every call, so the snapshot stays current even when
            // derivedDirty alone forces the recompute.
            if(!CaptureAttributes(p)&&!derivedDirty) return;
            derivedDirty=false;
            foreach(var e in Catalog.Rows)totals[e.Id]=active.Total(e.Id,attributes);
            secretScalingEnabled=active.effects["secret_radius"].Values.Any(v=>v!=0);
            hpDelta=totals["max_hp"]+VanillaEffects.ResourceDelta(active,attributes,false);
            manaDelta=totals["max_mana"]+VanillaEffects.ResourceDelta(active,attributes,true);
            // Raising the count makes every ResourceDelta revision stale, so the next
            // ApplyResources rewrites the maxima.
            RecalculationCount++;
        }

        void Update()
        {
            if(!Ready)return; var p=Progress.Instance;
            // Flush errors are logged and Update continues; the failed edits stay unapplied until
            // the next change.
            try{FlushConfigurationChanges();}catch(Exception e){Logger.LogError("Could not apply configuration changes: "+e);}
            // A new Progress object resets the regen carry, forces context reselection and forces
            // totals to be recomputed.
            if(previous!=p){previous=p;regenElapsed=0;loadedSlot=int.MinValue;derivedDirty=true;}
            SelectCharacterPreset(p);
            RecalculateIfChanged(p);
            if(p)ApplyResources(p);
            if(!player&&Time.unscaledTime>=nextSearch){PlayerSearchCount++;player=FindObjectOfType<FpsController>();nextSearch=Time.unscaledTime+2f;}
            // Regeneration needs a living, non-transitioning character, an active player and an
            // unpaused game; otherwise the partial-second carry is dropped.
            if(!(p&&p.health>0&&!p.transition&&player&&player.isActiveAndEnabled&&Time.timeScale>0)){regenElapsed=0;return;}
            regenElapsed+=Time.deltaTime; int seconds=(int)regenElapsed;
            // Only whole seconds are applied. For example, 1.7 accumulated seconds regenerate 1
            // second and carry 0.7.
            if(seconds>0){regenElapsed-=seconds;Regenerate(p,seconds);}
        }
        public static void Regenerate(Progress p,int seconds)
        {
            if(!Ready||!p||p.health<=0||seconds<=0||p.transition)return;
            // The rates are per minute: a flat amount plus a percentage of the maximum, clamped at
            // zero. For example, hp_regen 6 plus 1% of 200 max HP gives 8 per minute, so one
            // second adds about 0.133 HP.
            float hpPerMinute=Math.Max(0,C("hp_regen")+p.maxHealth*C("hp_regen_percent")/100f); float manaPerMinute=Math.Max(0,C("mana_regen")+p.maxMana*C("mana_regen_percent")/100f);
            p.health=Math.Min(p.maxHealth,p.health+hpPerMinute*seconds/60f);
            p.mana=Math.Min(p.maxMana,p.mana+manaPerMinute*seconds/60f);
        }
        string SlotFile(Progress p)=>Path.Combine(Root,"characters","slot-"+p.currentSaveFile+".json");
        public void SelectCharacterPreset(Progress p)
        {
            // On failure, loadedSlot is still set to the target context so the load is not retried
            // every frame, and the active values stay as they were.
            try{SelectConfiguration(p);}
            catch(Exception e){loadedSlot=CharacterContext(p)?p.currentSaveFile:-1;Logger.LogWarning("Could not load character preset; keeping current preset. "+e.Message);}
        }
        public void ApplyPreset(Preset preset,bool persist=true)
        {
            // The copy keeps later changes to the caller's preset out of the active state.
            preset.Validate(); var candidate=preset.Copy(); candidate.createdWithVersion=VersionLabel;
            // Persisting writes to whatever context applies now; without persist, the preset lives
            // only in memory until the next context switch or flush.
            if(persist){
                var progress=Progress.Instance; PersistConfiguration(candidate,CharacterContext(progress)?progress.currentSaveFile:-1);
                pendingSettings=false; ConfigurationRevision++;
            }
            active=candidate; Recalculate(); if(Progress.Instance)ApplyResources(Progress.Instance); Logger.LogInfo("Applied preset: "+candidate.name);
        }
        public void ApplyResources(Progress p)
        {
            RecalculateIfChanged(p);
            var state=resources.GetValue(p,NewResourceState);
            // Nothing is done when the totals have not changed and the game has not altered the
            // maxima this plugin last wrote.
            if(state.Revision==RecalculationCount&&state.LastHP==p.maxHealth&&state.LastMana==p.maxMana)return;
            // The previous delta is removed first to recover the base. For example, max HP 120
            // with a stored delta of 20 gives base 100; a new hpDelta of 35 then yields 135 and
            // stores 35.
            float baseHp=p.maxHealth-state.HP,baseMana=p.maxMana-state.Mana;
            // Max HP never drops below 1 and max mana never below 0. The stored delta is the
            // actual difference after clamping, so stripping it later restores the base exactly.
            float hp=Math.Max(1,baseHp+hpDelta),mana=Math.Max(0,baseMana+manaDelta);
            state.HP=hp-baseHp;state.Mana=mana-baseMana;state.LastHP=hp;state.LastMana=mana;state.Revision=RecalculationCount;ResourceWriteCount++;
            // Current HP and mana are cut down only when they exceed the new maxima; they are
            // never raised.
            p.maxHealth=hp;p.maxMana=mana;p.health=Math.Min(p.health,hp);p.mana=Math.Min(p.mana,mana);
        }
        public static void StripResources(Progress p)
        {
            if(!Ready||!p||!Instance.resources.TryGetValue(p,out var state))return;
            // Forgetting the state afterwards makes the next ApplyResources treat the stripped
            // maxima as the base.
            p.maxHealth-=state.HP;p.maxMana-=state.Mana;Instance.resources.Remove(p);
        }
        public static void CleanSave(GameData data,Progress progress)
        {
            if(Ready&&progress&&Instance.resources.TryGetValue(progress,out var state))
            {
                // Only the outgoing save data loses the bonuses; the live Progress keeps its
                // adjusted maxima.
                data.maxHealth-=state.HP;data.maxMana-=state.Mana;
            }
        }
        public static void EyeUpdate(object __instance)
        {
            if(!Ready||!Instance.secretScalingEnabled||!Progress.Instance||eyeColliderField==null)return;
            // The collider is fetched once and cached until a scene change or unload clears it.
            if(!eyeCollider)eyeCollider=eyeColliderField.GetValue(__instance) as SphereCollider;
            // The radius is assigned only when it differs, which avoids writing to the collider
            // every frame.
            if(eyeCollider){float r=Formula.SecretRadius(C("secret_radius"));if(eyeCollider.radius!=r)eyeCollider.radius=r;}
        }
        void OnDestroy()
        {
            foreach(var action in menuActions) action.Dispose(); menuActions.Clear();
            // Bonuses are stripped while the instance is still Ready, because StripResources does
            // nothing after initialized is cleared below.
            if(Progress.Instance)StripResources(Progress.Instance);
            if(Settings!=null)Settings.Changed-=ConfigurationChanged;
            SceneManager.activeSceneChanged-=SceneChanged;harmony?.UnpatchSelf();initialized=false;eyeCollider=null;eyeColliderField=null;
            // Instance is cleared only if it still points at this component.
            if(Instance==this)Instance=null;
        }

        /// <summary>
        /// Built-in names come first, followed by cfg and JSON file names sorted
        /// case-insensitively, with retired names and the Custom label removed. Distinct keeps the
        /// first spelling, so Mine.cfg and mine.json give one entry.
        /// </summary>
        string[] AvailablePresets()=>new[]{BuiltInPresets.VanillaName,BuiltInPresets.RecommendedName}.Concat(Directory.GetFiles(PresetFolder,"*.cfg").Concat(Directory.GetFiles(PresetFolder,"*.json")).Select(Path.GetFileNameWithoutExtension).Where(n=>!BuiltInPresets.IsRetired(n)&&n!=CustomPresetChoice).OrderBy(n=>n,StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        /// <summary>
        /// Reads a raw value from the cfg text without going through ConfigFile. It returns the
        /// first matching key in the section, or null when the file or entry is missing.
        /// </summary>
        static string RawEntry(string path,string section,string key)
        {
            if(!File.Exists(path)) return null;
            bool wanted=false;
            foreach(string raw in File.ReadLines(path))
            {
                // Each section header switches matching on or off; comment lines are never
                // matched.
                string line=raw.Trim(); if(line.StartsWith("[")) wanted=line=="["+section+"]";
                if(wanted&&!line.StartsWith("#")){int equal=line.IndexOf('='); if(equal>0&&line.Substring(0,equal).Trim()==key) return line.Substring(equal+1).Trim();}
            }
            return null;
        }
        void BindPresetPickers()
        {
            pickerChoices=AvailablePresets(); bool existing=StandardSettings.HasMatrix(SettingsFile.ConfigFilePath);
            // Preserve the exact selector value already written to disk. ConfigFile still contains
            // its initial value at Awake, so reading the property here would erase a previous choice.
            string stored=RawEntry(SettingsFile.ConfigFilePath,"Presets","SelectedPreset");
            // With no stored selection, a cfg that already has a matrix defaults to Custom and a
            // new one to the vanilla preset.
            BindPickerEntries(stored ?? (existing?CustomPresetChoice:BuiltInPresets.VanillaName),RawEntry(SettingsFile.ConfigFilePath,"Presets","DefaultPreset"));
            // Machine metadata props the UI select back to its committed choice without applying.
            appliedPresetSelection=SettingsFile.Bind("Metadata","AppliedPresetSelection",selectedPreset.Value,"Internal last applied selector value. Updated automatically; choose Presets.SelectedPreset to load a preset.");
        }

        /// <summary>
        /// Each stored name is matched case-insensitively against the current choices. An unknown
        /// DefaultPreset falls back to vanilla, and an unknown selection falls back to Custom.
        /// </summary>
        void BindPickerEntries(string selected,string fallback)
        {
            defaultPreset=SettingsFile.Bind("Presets","DefaultPreset",BuiltInPresets.VanillaName,new ConfigDescription("Preset used for characters without a saved configuration. Vanilla attributes is the default. This choice does not replace an existing character's saved settings.",new AcceptableValueList<string>(pickerChoices)));
            if(fallback!=null) defaultPreset.Value=pickerChoices.FirstOrDefault(n=>n.Equals(fallback,StringComparison.OrdinalIgnoreCase)) ?? BuiltInPresets.VanillaName;
            selectedPreset=SettingsFile.Bind("Presets","SelectedPreset",BuiltInPresets.VanillaName,new ConfigDescription("Choose a preset to replace all scaling values for the current character/context when applying settings (or on next launch in the desktop manager). Custom settings preserves manually edited values. Preset selection takes precedence over coefficient edits in the same Apply. Use the MCM Refresh preset list action and reopen this page, or restart after adding shared files.",new AcceptableValueList<string>(pickerChoices.Concat(new[]{CustomPresetChoice}).ToArray())));
            selectedPreset.Value=pickerChoices.FirstOrDefault(n=>n.Equals(selected,StringComparison.OrdinalIgnoreCase)) ?? CustomPresetChoice;
            selectedPreset.SettingChanged+=PickerChanged;
        }
        void PickerChanged(object sender,EventArgs args)
        {
            if(!syncingPicker)pendingSettings=true;
        }
        void RefreshPresetChoices()
        {
            var discovered=AvailablePresets();
            // The accepted-value lists are fixed when an entry is bound, so new choices require
            // removing and rebinding both pickers. Nothing happens when the list is unchanged.
            if(pickerChoices.SequenceEqual(discovered,StringComparer.OrdinalIgnoreCase)) return;
            bool save=SettingsFile.SaveOnConfigSet;SettingsFile.SaveOnConfigSet=false;syncingPicker=true;
            try
            {
                string selectedName=selectedPreset.Value,defaultName=defaultPreset.Value,appliedSelection=appliedPresetSelection.Value;
                // The handler is detached before removal, so the rebind does not stack a second
                // subscription.
                selectedPreset.SettingChanged-=PickerChanged; SettingsFile.Remove(selectedPreset.Definition); SettingsFile.Remove(defaultPreset.Definition);
                pickerChoices=discovered; BindPickerEntries(selectedName,defaultName);
                // If the old selection no longer exists, the applied value follows the fallback,
                // so the change is not read as a pending pick.
                appliedPresetSelection.Value=selectedName==selectedPreset.Value?appliedSelection:selectedPreset.Value;
                // An explicit save is needed because autosave is off inside this block.
                SettingsFile.Save();
            }
            finally{syncingPicker=false;SettingsFile.SaveOnConfigSet=save;}
        }
        Preset ReadSelectedPreset()
        {
            string found=PresetFiles.FindNamed(PresetFolder,selectedPreset.Value);
            // The missing-file exception reaches callers such as FlushConfigurationChanges and
            // Awake.
            if(found==null) throw new FileNotFoundException("Selected preset is missing. Refresh the preset list or choose Custom settings.");
            return PresetFiles.Read(found);
        }

        /// <summary>
        /// Tries the preset's own name first and then the current selection. A name counts only if
        /// that file's every effect column and vanilla value equal the preset's; an unreadable file
        /// is skipped, and Custom is returned when no name matches.
        /// </summary>
        string ChoiceFor(Preset preset)
        {
            // Trust only stable identity. If the user edited the full snapshot after picking a base,
            // the name remains but the selector must not claim the template is still in effect.
            foreach(string proposed in new[]{preset.name,selectedPreset.Value})
            {
                string template=pickerChoices.FirstOrDefault(n=>n.Equals(proposed,StringComparison.OrdinalIgnoreCase));
                string found=template!=null?PresetFiles.FindNamed(PresetFolder,template):null;
                if(found != null)
                {
                    Preset values;
                    try{values=PresetFiles.Read(found);}catch{continue;}
                    bool same=Catalog.Rows.All(r=>Preset.Columns.All(c=>preset.effects[r.Id][c]==values.effects[r.Id][c]))&&VanillaEffects.Rows.All(r=>preset.vanillaEffects[r.Id]==values.vanillaEffects[r.Id]);
                    if(same)return template;
                }
            }
            return CustomPresetChoice;
        }
        /// <summary>
        /// Presets carrying a retired name are replaced by the built-in defaults.
        /// </summary>
        static Preset WithoutRetiredPreset(Preset preset)=>BuiltInPresets.IsRetired(preset.name)?Preset.Defaults(true):preset;
    }
}
