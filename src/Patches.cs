/*
 * Scales game values by the plugin's attribute effects by rewriting game methods through Harmony
 * at load time. Install applies the attribute-declared patch classes first, then transpilers that
 * insert calls to this class's static hooks. Rewrite handles field reads, health changes and
 * constants, and always finishes by running SpawnRewrite. SpawnRewrite routes GameObject
 * instantiation through Spawn, which tags new objects with MatrixOrigin so later hooks such as
 * EnemyDamage, Range and Prepare know whether damage or duration came from a spell, ranged weapon,
 * thrown item or summon. Several hooks share thread-static scope flags that prefixes set and
 * finalizers restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace Renrozo.AttributeMatrix;
public static class Patches {
 /// <summary>
 /// DeclaredOnly limits each patch loop to methods the listed type declares itself, including
 /// static and non-public ones, so inherited methods are not patched twice.
 /// </summary>
 const BindingFlags All=BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly;
 /// <summary>
 /// Keys are "DeclaringTypeName.fieldName" as built in Rewrite; values are effect keys handed to
 /// Field. Two fields share poise_damage.
 /// </summary>
 static readonly Dictionary<string,string> Fields=new(){
  {"FpsController.walkSpeed","walk_speed"},{"FpsController.runSpeed","run_speed"},{"FpsController.sprintSpeed","sprint_speed"},
  {"FpsController.crouchSpeed","crouch_speed"},{"FpsController.jumpPower","jump_strength"},{"FpsController.interactionRaycastRange","interaction_distance"},
  {"MagicSpell.castTime","spell_cast_speed"},{"MagicSpell.manaCost","spell_mana_efficiency"},{"WeaponUsage.swordMagic_ManaReq","weapon_ability_mana"},
  {"WeaponUsage.guard","guard"},{"WeaponUsage.poiseDamage","poise_damage"},{"ProjectileDamage.poiseDamage","poise_damage"},
  {"Enemy.expDroped","xp_gain"},{"Progress.resistance","native_resistance"}};
 /// <summary>
 /// The order matters: it is the index used by StatusDuration, by the LateUpdate health hooks and
 /// by the decay constant table in Rewrite.
 /// </summary>
 static readonly string[] Status={"poison","bleed","burn","slow","stun"};
 /// <summary>
 /// Records how many hooks each rewrite inserted, keyed by "Type.method.suffix".
 /// </summary>
 public static readonly Dictionary<string,int> HookCounts=new();
 public static void Install(Harmony h){
  // The annotated patch classes go in first; the transpilers below stack on top of them.
  h.PatchAll(typeof(Patches).Assembly);
  foreach(var owner in new[]{typeof(FpsController),typeof(WeaponUsage),typeof(Enemy),typeof(PlayerHealthController),typeof(ResourcePotion)})
   foreach(var m in owner.GetMethods(All)) if(!m.IsAbstract&&m.GetMethodBody()!=null)
    h.Patch(m,transpiler:new(typeof(Patches),nameof(Rewrite)));
  foreach(var n in new[]{"Projectile","ProjectileSpell","MultiProjectile","AirCut","RayCastSpell","FireRain","CursedEffigy","TurretSummonSpawner"}){
   // A type missing from the game throws, which stops installation instead of silently leaving a
   // spawn path unhooked.
   var t=AccessTools.TypeByName(n)??throw new MissingMemberException(n);
   foreach(var m in t.GetMethods(All).Where(m=>!m.IsAbstract&&m.GetMethodBody()!=null)) h.Patch(m,transpiler:new(typeof(Patches),nameof(SpawnRewrite)));
   // Nested types that declare MoveNext are patched too, so Instantiate calls inside coroutine
   // bodies also reach Spawn.
   foreach(var state in t.GetNestedTypes(All)) if(AccessTools.DeclaredMethod(state,"MoveNext") is{} next)
    h.Patch(next,transpiler:new(typeof(Patches),nameof(SpawnRewrite)));
  }
  foreach(var n in new[]{"MagicSpell","ProjectileSpell","ParticleDestoryer","Greed","Torutre","Laser","Powders"})
   h.Patch(AccessTools.Method(AccessTools.TypeByName(n),"Start"),prefix:new(typeof(Patches),nameof(EffectStart)));
  // RangeRewrite only alters projectileSpeed reads; other methods pass through unchanged.
  foreach(var t in new[]{typeof(AirCut),typeof(RayCastSpell),typeof(DeathBeam)}) foreach(var m in t.GetMethods(All).Where(m=>m.GetMethodBody()!=null))
   h.Patch(m,transpiler:new(typeof(Patches),nameof(RangeRewrite)));
 }
 /// <summary>
 /// Lib.Harmony's form of HarmonyX's UnpatchSelf: removes only this instance's patches.
 /// </summary>
 public static void UnpatchSelf(this Harmony h)=>h.UnpatchAll(h.Id);
 static MethodInfo Method(string name)=>AccessTools.Method(typeof(Patches),name);
 /// <summary>
 /// The hook receives the value already on the stack, plus id as a second string argument when
 /// given.
 /// </summary>
 static void Call(List<CodeInstruction> list,string name,string? id=null){if(id!=null)list.Add(new(OpCodes.Ldstr,id));list.Add(new(OpCodes.Call,Method(name)));}
 /// <summary>
 /// Returns value untouched until the plugin is Ready. Branch order matters: spell_cast_speed also
 /// ends in "_speed" and must not fall into the movement branch.
 /// </summary>
 public static float Field(float value,string key){
  if(!Plugin.Ready)return value;
  if(key=="native_resistance")return NativeResistance(value);
  // Moves guard toward 100 and clamps to 0–100. If guard is 60 and Down returns 0.5, the result is
  // 100 − 40 × 0.5 = 80.
  if(key=="guard")return Mathf.Clamp(100f-(100f-value)*Plugin.Down("guard"),0,100);
  if(key=="spell_cast_speed")return Math.Max(.01f,value/Formula.Efficiency(Plugin.C(key)));
  // Zero or negative mana costs pass through, and positive results never drop below 0.01.
  if(key=="spell_mana_efficiency"||key=="weapon_ability_mana")return value<=0?value:Math.Max(.01f,value/Formula.Efficiency(Plugin.C(key)));
  if(key.EndsWith("_speed")&&key!="spell_cast_speed")return value*Formula.Increase(Plugin.C(key)+Plugin.C("all_movement"));
  if(key.EndsWith("_duration_reduction"))return value*Plugin.Down(key);
  return value*Plugin.Up(key);
 }
 public static float NativeResistance(float value)
  =>Math.Max(0f,value+(Progress.Instance?Progress.Instance.bs_resistance:0)*(Plugin.Native("StatusProtectionPerResistance",1f)-1f));
 static readonly FieldInfo HitboxField=AccessTools.Field(typeof(WeaponUsage),"hitbox");
 /// <summary>
 /// Keeps the hitbox's original scale and position, so each factor is applied to the originals
 /// instead of compounding on earlier changes.
 /// </summary>
 sealed class ReachState{
  public Vector3 Scale;
  public Vector3 Position;
  public Transform? Hitbox;
  public float LastFactor=1f;
 }
 /// <summary>
 /// The weak table drops an entry once its WeaponUsage is collected, so destroyed weapons leave
 /// nothing behind.
 /// </summary>
 static readonly ConditionalWeakTable<WeaponUsage,ReachState> Reaches=new();
 public static long ReachBindingCount{get;private set;}
 /// <summary>
 /// Runs after every WeaponUsage.Update. Ranged weapons are skipped. No state is created while the
 /// factor is 1, so unaffected weapons keep their hitbox untouched.
 /// </summary>
 public static void UpdateReach(WeaponUsage weapon){
  if(!Plugin.Ready||weapon.rangeWeapon)return;
  float factor=Plugin.Up("melee_reach");
  if(!Reaches.TryGetValue(weapon,out var state)){
   if(factor==1f)return;
   if(HitboxField.GetValue(weapon) is not GameObject hitbox||!hitbox)return;
   var transform=hitbox.transform;
   state=new ReachState(){Scale=transform.localScale,Position=transform.localPosition,Hitbox=transform};
   Reaches.Add(weapon,state);
   ReachBindingCount++;
  }
  // Returns when the hitbox has been destroyed or the factor has not changed since the last write.
  if(!state.Hitbox||Math.Abs(factor-state.LastFactor)<1e-5f)return;
  state.Hitbox.localScale=new(state.Scale.x,state.Scale.y,state.Scale.z*factor);
  // The box is stretched on local z and shifted by half the added length. For scale.z 2 and factor
  // 1.5, scale.z becomes 3 and position.z drops by 0.5, so a centred unit box keeps its +z face in
  // place and grows toward −z.
  state.Hitbox.localPosition=new(state.Position.x,state.Position.y,state.Position.z-state.Scale.z*(factor-1)*.5f);
  state.LastFactor=factor;
 }
 public static float EffectiveScaling(float native,string effect)
  =>Math.Max(0,native*Plugin.Native(VanillaEffects.WeaponKey(effect),1)+Plugin.C(effect));
 public static float StatusScale(float amount)=>amount*Plugin.Up("outgoing_buildup");
 public static float Peak(float value)=>Math.Max(0f,value+Plugin.C("peak_multiplier"));
 public static float PeakWindow(float value)=>Formula.PeakWindow(Plugin.C("peak_window_seconds"),Plugin.C("peak_window_percent"));
 public static float Incoming(float amount,string effect)
  =>effect=="stun_buildup_resistance"&&Plugin.Down("stun_duration_reduction")<=0?0:amount*Plugin.Down(effect);
 /// <summary>
 /// The percentage is applied before the flat amount, and a negative flat amount is ignored. Damage
 /// 20 with Down 0.8 and flat 3 gives 20 × 0.8 − 3 = 13.
 /// </summary>
 public static float HitDamage(float amount)=>Math.Max(0f,amount*Plugin.Down("hit_damage_reduction")-Math.Max(0f,Plugin.C("flat_hit_reduction")));
 public static float FallDamage(float amount)=>amount*Plugin.Down("fall_damage_reduction");
 /// <summary>
 /// Only raises the threshold; negative settings add nothing.
 /// </summary>
 public static float FallThreshold(float value)=>Math.Max(0f,value+Math.Max(0f,Plugin.C("fall_detection_threshold")));
 [HarmonyPatch(typeof(WeaponScalingMenager),nameof(WeaponScalingMenager.DamageAfterScaling))]
 static class WeaponScalingRows{
  /// <summary>
  /// After each Progress attribute load it keeps the following conv.r4, then pushes the effect key
  /// and calls EffectiveScaling, so the float on the stack is replaced. Any other count than 15
  /// throws, and Harmony then fails this patch.
  /// </summary>
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
  {
   var src=input.ToList();int count=0;
   for(int i=0;i<src.Count;i++){
    var ins=src[i];yield return ins;
    if(ins.opcode!=OpCodes.Ldfld||ins.operand is not FieldInfo f||f.DeclaringType!=typeof(Progress))continue;
    string effect=f.Name=="bs_strength"?"str_weapon_scaling":f.Name=="bs_dexterity"?"dex_weapon_scaling":
     f.Name=="bs_intelligenc"?"int_weapon_scaling":"";
    if(effect=="")continue;
    if(i+1>=src.Count||src[i+1].opcode!=OpCodes.Conv_R4)throw new InvalidOperationException("Weapon scaling attribute conversion layout changed.");
    yield return src[++i];
    yield return new(OpCodes.Ldstr,effect);
    yield return new(OpCodes.Call,Method(nameof(EffectiveScaling)));
    count++;
   }
   if(count!=15)throw new InvalidOperationException("Expected 15 native weapon-grade attribute reads, found "+count);
   HookCounts["WeaponScalingMenager.attribute_reads"]=count;
  }
 }
 [HarmonyPatch(typeof(FpsController),"Start")]static class PlayerReference{static void Postfix(FpsController __instance)=>Plugin.RegisterPlayer(__instance);}
 /// <summary>
 /// Same zeroing rule as Incoming, applied to each status through the Damage prefix below.
 /// </summary>
 public static float StatusInput(float amount,string status)
  =>Plugin.Down(status+"_duration_reduction")<=0?0:amount*Plugin.Down(status+"_buildup_resistance");
 [HarmonyPatch(typeof(PlayerHealthController),nameof(PlayerHealthController.Damage))]
 static class IncomingStatus{
  static void Prefix(ref float damage,ref float poison,ref float bleed,ref float burn,ref float slow){
   // Fall damage is only scaled when Damage runs inside FpsController.Update, which is when
   // FallingScope has set the flag.
   if(FallScope)damage=FallDamage(damage);
   poison=StatusInput(poison,"poison");bleed=StatusInput(bleed,"bleed");burn=StatusInput(burn,"burn");slow=StatusInput(slow,"slow");
  }
 }
 /// <summary>
 /// Thread-static so the flag set on one thread never leaks into another.
 /// </summary>
 [ThreadStatic] static bool FallScope;
 [HarmonyPatch(typeof(FpsController),"Update")]static class FallingScope{
  /// <summary>
  /// The previous value is saved in __state, so nested calls restore correctly.
  /// </summary>
  static void Prefix(out bool __state){__state=FallScope;FallScope=true;}
  /// <summary>
  /// The finalizer runs even when Update throws, restoring the flag; returning the exception lets
  /// it propagate unchanged.
  /// </summary>
  static Exception? Finalizer(Exception? __exception,bool __state){FallScope=__state;return __exception;}
 }
 [HarmonyPatch(typeof(GameData),MethodType.Constructor,[typeof(Progress)])]
 static class SaveResources{static void Postfix(GameData __instance,Progress progress)=>Plugin.CleanSave(__instance,progress);}
 /// <summary>
 /// Resources are stripped before loading and reapplied afterwards, in the order preset, then
 /// Recalculate, then ApplyResources, so applied bonuses are based on the recalculated state.
 /// </summary>
 [HarmonyPatch(typeof(Progress),nameof(Progress.LoadGame))]static class LoadResources{
  static void Prefix(Progress __instance)=>Plugin.StripResources(__instance);
  static void Postfix(Progress __instance){if(Plugin.Ready){Plugin.Instance.SelectCharacterPreset(__instance);Plugin.Instance.Recalculate();Plugin.Instance.ApplyResources(__instance);}}
 }
 [HarmonyPatch(typeof(RespecAltar),nameof(RespecAltar.Respec))]static class RespecResources{
  static void Prefix()=>Plugin.StripResources(Progress.Instance);
  static void Postfix(){if(Plugin.Ready&&Progress.Instance){Plugin.Instance.Recalculate();Plugin.Instance.ApplyResources(Progress.Instance);}}
 }
 [HarmonyPatch(typeof(WeaponScalingMenager),nameof(WeaponScalingMenager.DamageAfterScaling))]
 static class FlatWeapon{
  /// <summary>
  /// Adds the flat amount scaled by currentLoad and floors at zero; zero base damage stays zero.
  /// Result 40 with flat 5 and load 0.5 becomes 42.5.
  /// </summary>
  static void Postfix(float baseDamage,float currentLoad,ref float __result){if(baseDamage!=0)__result=Math.Max(0,__result+Plugin.C("flat_weapon_damage")*currentLoad);}
 }
 [HarmonyPatch(typeof(FpsController),nameof(FpsController.Dash))]static class DashDistance{
  static void Prefix(ref float force){
   // Positive scope means Dash was reached from Attack, negative from Block, and zero leaves the
   // force unchanged.
   if(DashScope>0)force*=Plugin.Up("lunge_distance");
   else if(DashScope<0)force*=Plugin.Up("backstep_distance");
  }
 }
 [ThreadStatic] static int DashScope;
 [HarmonyPatch(typeof(WeaponUsage),nameof(WeaponUsage.Attack))]static class LungeScope{
  static void Prefix(out int __state){__state=DashScope;DashScope=1;}
  static Exception? Finalizer(Exception? __exception,int __state){DashScope=__state;return __exception;}
 }
 [HarmonyPatch(typeof(WeaponUsage),nameof(WeaponUsage.Block))]static class BackstepScope{
  static void Prefix(out int __state){__state=DashScope;DashScope=-1;}
  static Exception? Finalizer(Exception? __exception,int __state){DashScope=__state;return __exception;}
 }
 [HarmonyPatch(typeof(WeaponUsage),nameof(WeaponUsage.BuffWeapon))]static class BuffTime{
  /// <summary>
  /// Inside Powders.Start the duration was already scaled on the Powders instance, so a BuffWeapon
  /// call made there is not scaled a second time.
  /// </summary>
  static void Prefix(ref float duration){if(!PowderScope)duration*=Plugin.Up("buff_duration");}
 }
 [HarmonyPatch(typeof(Powders),"Start")]static class PowderDuration{
  static void Prefix(Powders __instance,out bool __state){__state=PowderScope;PowderScope=true;__instance.buffDuration*=Plugin.Up("buff_duration");}
  static Exception? Finalizer(Exception? __exception,bool __state){PowderScope=__state;return __exception;}
 }
 [ThreadStatic] static bool PowderScope;
 [HarmonyPatch(typeof(WeaponUsage),"Update")]static class Reach{
  static void Postfix(WeaponUsage __instance)=>Patches.UpdateReach(__instance);
 }
 public static float Potion(float amount,ResourcePotion potion)=>amount*Plugin.Up(potion.resourceType==ResourceType.Health?"healing_potions":"mana_potions");
 /// <summary>
 /// The multiplication is done in double and capped at int.MaxValue before the cast, so large gold
 /// values cannot wrap. 1000 with Up 1.5 gives 1500.
 /// </summary>
 public static int Gold(int amount)=>Mathf.Clamp((int)Math.Min(int.MaxValue,amount*(double)Plugin.Up("gold_gain")),0,int.MaxValue);
 /// <summary>
 /// A null collider passes through. Colliders tagged PlayerDamage count as melee; otherwise the
 /// nearest MatrixOrigin above the collider picks the key, and objects without one are unscaled.
 /// </summary>
 public static float EnemyDamage(float amount,Collider? other){
  if(!other)return amount;
  if(other.CompareTag("PlayerDamage"))return amount*Formula.Increase(Plugin.C("weapon_damage")+Plugin.C("melee_damage"));
  var origin=other.GetComponentInParent<MatrixOrigin>(true);if(!origin)return amount;
  return amount*(origin.Kind==OriginKind.Spell?Plugin.Up("spell_damage"):origin.Kind==OriginKind.Ranged?
   Formula.Increase(Plugin.C("weapon_damage")+Plugin.C("ranged_damage")):origin.Kind==OriginKind.Thrown?Plugin.Up("thrown_damage"):1);
 }
 /// <summary>
 /// Weak tables act as per-object "done" markers; Prepared has no data, and its presence alone
 /// marks the object.
 /// </summary>
 static readonly ConditionalWeakTable<GameObject,Prepared> PreparedObjects=new();
 static readonly ConditionalWeakTable<ProjectileSpell,Prepared> PreparedProjectiles=new();
 static readonly ConditionalWeakTable<PlayerHealthController,Durations> StatusDurations=new();
 sealed class Prepared{}
 /// <summary>
 /// One slot per Status entry. NaN means no duration has been captured yet.
 /// </summary>
 sealed class Durations{public float[] Values={float.NaN,float.NaN,float.NaN,float.NaN,float.NaN};}
 /// <summary>
 /// When capture is true, the scaled duration is recomputed and stored; otherwise the stored value
 /// is reused and is only computed on first use. Rewrite passes false from LateUpdate and true
 /// elsewhere, so LateUpdate sees the value captured when the status was set. The minimum is 1e-4.
 /// </summary>
 public static float StatusDuration(float native,int index,PlayerHealthController controller,bool capture){
  var box=StatusDurations.GetValue(controller,_=>new Durations());
  if(capture||float.IsNaN(box.Values[index]))
   box.Values[index]=Math.Max(1e-4f,native*Plugin.Down(Status[index]+"_duration_reduction"));
  return box.Values[index];
 }
 public static float Range(float value,MonoBehaviour controller){
  var kind=controller.GetComponentInParent<MatrixOrigin>(true)?.Kind;
  return kind==OriginKind.Spell?value*Plugin.Up("spell_targeting_range"):value;
 }
 public static IEnumerable<CodeInstruction> RangeRewrite(IEnumerable<CodeInstruction> input){
  foreach(var code in input){yield return code;
   // The loaded value is converted to float, passed with the current instance to Range, and
   // converted back to int. A speed of 30 with Up 1.5 becomes 45.
   if(code.opcode==OpCodes.Ldfld&&code.operand is FieldInfo field&&field.Name=="projectileSpeed")
   {yield return new(OpCodes.Conv_R4);yield return new(OpCodes.Ldarg_0);yield return new(OpCodes.Call,Method("Range"));yield return new(OpCodes.Conv_I4);}
  }
 }
 /// <summary>
 /// Walks the IL once, inserting hook calls around matched patterns, and then checks the expected
 /// hook counts for several methods so the patch fails loudly if the game's layout no longer
 /// matches.
 /// </summary>
 public static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> input,MethodBase __originalMethod){
  var list=input.ToList();var output=new List<CodeInstruction>();int hookCount=0,attackStatuses=0,projectileStatuses=0;int peakHits=0,peakWindows=0;
  string type=__originalMethod.DeclaringType!.Name,method=__originalMethod.Name;
  for(int i=0;i<list.Count;i++){var c=list[i];
   // The call goes before the sub, so it rewrites the amount about to be subtracted from health.
   if(c.opcode==OpCodes.Sub&&i+1<list.Count&&list[i+1].operand is FieldInfo sub&&sub.Name=="health"&&list[i+1].opcode==OpCodes.Stfld){
    // ldarg.1 supplies the method's first argument as the collider for EnemyDamage.
    if(type=="Enemy"&&method=="GetDamaged"){output.Add(new(OpCodes.Ldarg_1));Call(output,"EnemyDamage");hookCount++;}
    if(type=="PlayerHealthController"&&method=="Damage"){Call(output,"HitDamage");hookCount++;}
    if(type=="FpsController"&&method=="Update"){Call(output,"FallDamage");hookCount++;}
    // Each subtraction in LateUpdate is tied to a status by its order: the first uses poison, the
    // second bleed, the third burn.
    if(type=="PlayerHealthController"&&method=="LateUpdate"){Call(output,"Incoming",Status[hookCount]+"_damage_reduction");hookCount++;}
   }
   if(c.opcode==OpCodes.Add&&i+1<list.Count&&list[i+1].opcode==OpCodes.Stfld&&list[i+1].operand is FieldInfo add){
    if(type=="PlayerHealthController"&&method=="AddStun"&&add.Name=="stunLoad")Call(output,"Incoming","stun_buildup_resistance");
    if(type=="ResourcePotion"&&(add.Name=="health"||add.Name=="mana")){output.Add(new(OpCodes.Ldarg_0));Call(output,"Potion");}
   }
   // Gold goes before the stfld, so the stored coin value is already scaled.
   if(c.opcode==OpCodes.Stfld&&c.operand is FieldInfo gold&&gold.DeclaringType==typeof(CoinsDropNew)&&gold.Name=="goldValue")Call(output,"Gold");
   output.Add(c);
   // The call goes after the field load, so the loaded value is replaced on the stack. An int
   // field reuses a following conv.r4 when there is one, so the float result takes its place;
   // otherwise the result is converted back to int.
   if(c.opcode==OpCodes.Ldfld&&c.operand is FieldInfo f&&f.DeclaringType!=null){string full=f.DeclaringType.Name+"."+f.Name;
    if(Fields.TryGetValue(full,out var key)){
     // Poise damage is only scaled inside Enemy.GetDamaged, even though both listed poise fields
     // are read elsewhere.
     if(key!="poise_damage"||(type=="Enemy"&&method=="GetDamaged")){
      bool toInt=false;
      if(f.FieldType==typeof(int)){if(i+1<list.Count&&list[i+1].opcode==OpCodes.Conv_R4)output.Add(list[++i]);else{output.Add(new(OpCodes.Conv_R4));toInt=true;}}
      Call(output,"Field",key);
      if(toInt)output.Add(new(OpCodes.Conv_I4));
     }
    }
    // Status time fields such as poisonTime get the status index, the controller and a capture
    // flag, which is 0 in LateUpdate and 1 elsewhere.
    if(type=="PlayerHealthController"&&f.Name.EndsWith("Time")){int index=Array.IndexOf(Status,f.Name.Replace("Time",""));if(index>=0){output.Add(new(OpCodes.Ldc_I4,index));output.Add(new(OpCodes.Ldarg_0));output.Add(new(method=="LateUpdate"?OpCodes.Ldc_I4_0:OpCodes.Ldc_I4_1));Call(output,"StatusDuration");}}
    if(type=="Enemy"&&method=="GetDamaged"&&f.Name=="statusDamage")
    {
     // Only the first three statusDamage reads from each source are scaled, while four of each are
     // required by the check below.
     if(f.DeclaringType==typeof(WeaponUsage)&&++attackStatuses<=3)Call(output,"StatusScale");
     if(f.DeclaringType==typeof(ProjectileDamage)&&++projectileStatuses<=3)Call(output,"StatusScale");
    }
   }
   // An ldelem.r4 within five instructions after a fallingDamageTiers load is treated as reading a
   // threshold tier.
   if(type=="FpsController"&&method=="Update"&&c.opcode==OpCodes.Ldelem_R4&&i>=2&&list.Take(i).Skip(Math.Max(0,i-5)).Any(x=>x.operand is FieldInfo fd&&fd.Name=="fallingDamageTiers"))Call(output,"FallThreshold");
   if(type=="WeaponUsage"&&method=="Attack"&&c.opcode==OpCodes.Ldc_R4&&c.operand is float constant)
    {
     if(Math.Abs(constant-1.2f)<0.00001f)
     {Call(output,"Peak");peakHits++;}
     // A 0.25 constant only counts when it directly follows a loadTime field load.
     if(Math.Abs(constant-0.25f)<0.00001f&&i>0&&list[i-1].operand is FieldInfo window&&window.Name=="loadTime")
     {Call(output,"PeakWindow");peakWindows++;}
    }
   if(type=="PlayerHealthController"&&method=="LateUpdate"&&c.opcode==OpCodes.Ldc_R4&&c.operand is float decay){
    // A decay constant's position in this array selects the Status entry, and it is only hooked
    // right after a get_deltaTime call.
    int index=Array.IndexOf(new[]{2.2f,1.5f,1f,3f,6f},decay);
    if(index>=0&&i>0&&list[i-1].operand is MethodInfo m&&m.Name=="get_deltaTime")Call(output,"Field",Status[index]+"_buildup_decay");
   }
  }
  // Throwing here makes Harmony fail the patch instead of applying a partial rewrite.
  if(type=="Enemy"&&method=="GetDamaged"&&(hookCount!=2||attackStatuses!=4||projectileStatuses!=4))throw new InvalidOperationException("Enemy damage layout changed.");
  if(type=="WeaponUsage"&&method=="Attack"&&(peakHits!=1||peakWindows!=1))throw new InvalidOperationException("Peak multiplier/window layout changed.");
  if(type=="PlayerHealthController"&&method=="LateUpdate"&&hookCount!=3)throw new InvalidOperationException("Status damage layout changed.");
  if(hookCount>0)HookCounts[type+"."+method+".health"]=hookCount;
  // Every method passed through Rewrite also gets the spawn rewrite.
  return SpawnRewrite(output,__originalMethod);
 }
 /// <summary>
 /// Swaps Instantiate&lt;GameObject&gt;(prefab, Vector3, Quaternion) calls for Spawn, which takes
 /// the same three arguments plus the source behaviour and a "Type.method" name.
 /// </summary>
 public static IEnumerable<CodeInstruction>SpawnRewrite(IEnumerable<CodeInstruction>input,MethodBase __originalMethod){
  var output=new List<CodeInstruction>();int spawns=0;var type=__originalMethod.DeclaringType!;
  bool monoDeclared=typeof(MonoBehaviour).IsAssignableFrom(type);
  // For nested classes, the field holding the enclosing instance supplies the MonoBehaviour; calls
  // without one are left alone.
  var owner=monoDeclared?null:AccessTools.Field(type,"<>4__this");
  foreach(var c in input){
   if(c.operand is MethodInfo m&&m.Name=="Instantiate"&&m.IsGenericMethod&&m.GetGenericArguments()[0]==typeof(GameObject)&&
    m.GetParameters().Length==3&&m.GetParameters()[1].ParameterType==typeof(Vector3)&&(monoDeclared||owner!=null))
   {
    // Labels move to the new first instruction, so branches that targeted the call still run the
    // inserted loads.
    var self=new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(c);output.Add(self);
    if(!monoDeclared)output.Add(new(OpCodes.Ldfld,owner));
    output.Add(new(OpCodes.Ldstr,type.Name+"."+__originalMethod.Name));output.Add(new(OpCodes.Call,Method(nameof(Spawn))));spawns++;
   }else output.Add(c);
  }
  if(spawns>0)HookCounts[type.Name+"."+__originalMethod.Name+".spawns"]=spawns;
  return output;
 }
 /// <summary>
 /// Child ProjectileDamage objects get the same kind and id but are marked non-root, so root-only
 /// duration scaling in Prepare skips them.
 /// </summary>
 public static void Mark(GameObject obj,OriginKind kind,int id=-1,bool root=true){
  var origin=obj.GetComponent<MatrixOrigin>()??obj.AddComponent<MatrixOrigin>();
  origin.Kind=kind;origin.SpellId=id;origin.Root=root;
  foreach(var projectile in obj.GetComponentsInChildren<ProjectileDamage>(true)){
   var child=projectile.GetComponent<MatrixOrigin>()??projectile.gameObject.AddComponent<MatrixOrigin>();
   child.Kind=kind;child.SpellId=id;if(projectile.gameObject!=obj)child.Root=false;
  }
 }
 /// <summary>
 /// The calling method's name decides the tag. Unmatched calls inherit the kind and id of the
 /// nearest MatrixOrigin above the source, and anything spawned by a TurretSummonSpawner becomes a
 /// root Summon.
 /// </summary>
 public static GameObject Spawn(GameObject prefab,Vector3 position,Quaternion rotation,MonoBehaviour source,string method){
  var obj=UnityEngine.Object.Instantiate(prefab,position,rotation);
  if(!Plugin.Ready)return obj;
  if(method=="FpsController.Cast"){Mark(obj,OriginKind.Spell,prefab.GetComponent<MagicSpell>()?.id??-1);Prepare(obj);}
  else if(method=="WeaponUsage.Shoot"||method=="WeaponUsage.OffHandShoot")Mark(obj,OriginKind.Ranged);
  else if((method=="FpsController.UseItem"||method=="FpsController.UseItemFromInventory")&&obj.GetComponent<UsableItem>()&&(obj.GetComponent<Projectile>()||obj.GetComponent<ProjectileSpell>()||obj.GetComponent<MultiProjectile>()))Mark(obj,OriginKind.Thrown);
  else{var parent=source?source.GetComponentInParent<MatrixOrigin>(true):null;if(parent){bool summon=source is TurretSummonSpawner;Mark(obj,summon?OriginKind.Summon:parent.Kind,parent.SpellId,summon);Prepare(obj);}}
  return obj;
 }
 /// <summary>
 /// Runs at most once per GameObject, whether reached from Spawn or from a hooked Start.
 /// </summary>
 public static void Prepare(GameObject obj){
  if(PreparedObjects.TryGetValue(obj,out _))return;PreparedObjects.Add(obj,new());
  var origin=obj.GetComponentInParent<MatrixOrigin>(true);if(!origin)return;
  // Summons only have the root object's ParticleDestoryer time scaled.
  if(origin.Kind==OriginKind.Summon){if(origin.Root&&origin.gameObject==obj&&obj.GetComponent<ParticleDestoryer>() is{} s)s.destroyTime*=Plugin.Up("summon_duration");return;}
  if(origin.Kind!=OriginKind.Spell)return;
  var spell=obj.GetComponent<MagicSpell>();bool buff=obj.GetComponent<LightSpell>()||obj.GetComponent<OneWithWind>()||obj.GetComponent<Greed>()||obj.GetComponent<Torutre>()||obj.GetComponent<Powders>();bool projectile=obj.GetComponent<ProjectileSpell>()||obj.GetComponent<MultiProjectile>();
  // Durations of zero or below, and durations of 9999 or more, are left unscaled.
  if(spell&&spell.spellDuration>0&&spell.spellDuration<9999)spell.spellDuration*=Plugin.Up(buff?"buff_duration":projectile?"spell_targeting_range":"offensive_duration");
  if(obj.GetComponent<Greed>() is{} greed)greed.duration*=Plugin.Up("buff_duration");
  if(obj.GetComponent<Torutre>() is{} torutre)torutre.spellDuration*=Plugin.Up("buff_duration");
  // Only the root object's timer is scaled, and turret spawners are excluded; spell id 35 uses
  // buff_duration.
  if(obj.GetComponent<ParticleDestoryer>() is{} destroyer&&origin.Root&&origin.gameObject==obj&&destroyer.destroyTime<9999&&!obj.GetComponent<TurretSummonSpawner>())destroyer.destroyTime*=Plugin.Up(origin.SpellId==35?"buff_duration":"offensive_duration");
  // Each ProjectileSpell is scaled once, and only when it has no magicSpell set.
  foreach(var p in obj.GetComponentsInChildren<ProjectileSpell>(true))if(!PreparedProjectiles.TryGetValue(p,out _)){PreparedProjectiles.Add(p,new());if(!p.magicSpell&&p.customLifeTime<9999)p.customLifeTime*=Plugin.Up("spell_targeting_range");}
  if(obj.GetComponent<Laser>() is{} laser)
  {
   // maxLength is read and written through reflection rather than by direct member access.
   var max=AccessTools.Field(typeof(Laser),"maxLength");
   max.SetValue(laser,(float)max.GetValue(laser)*Plugin.Up("spell_targeting_range"));
  }
 }
 /// <summary>
 /// Prefix on the listed Start methods, so objects created outside Spawn still get their durations
 /// and ranges prepared.
 /// </summary>
 public static void EffectStart(MonoBehaviour __instance){if(Plugin.Ready)Prepare(__instance.gameObject);}
}
