// Stand-in for the game's own code (Assembly-CSharp), which can't be had here: only the classes and members that the
// plug-in reads or patches, each doing the plain game work that a matrix effect changes. The method bodies keep the
// layouts that Patches checks: two health subtractions and four statusDamage reads per source in Enemy.GetDamaged,
// one 1.2f and one 0.25f after loadTime in WeaponUsage.Attack, three health subtractions and the decay rates after
// Time.deltaTime in PlayerHealthController.LateUpdate, fifteen attribute reads in DamageAfterScaling.
using UnityEngine;

public enum ResourceType { Health, Mana }
/// <summary>The status a weapon or projectile builds up on an enemy; ice clears burn buildup.</summary>
public enum StatusType { None, Poison, Bleed, Burn, Ice }

/// <summary>What a save slot stores of the character.</summary>
public class GameData
{
    public float bs_strength, bs_dexterity, bs_constitution, bs_intelligenc, bs_force, bs_resistance, maxHealth, maxMana;
    public GameData(Progress progress)
    {
        bs_strength = progress.bs_strength; bs_dexterity = progress.bs_dexterity; bs_constitution = progress.bs_constitution;
        bs_intelligenc = progress.bs_intelligenc; bs_force = progress.bs_force; bs_resistance = progress.bs_resistance;
        maxHealth = progress.maxHealth; maxMana = progress.maxMana;
    }
}

/// <summary>The character: attributes, resources, rings and the save slot. Each CON point gives 10 maximum HP and each INT point 5 mana.</summary>
public class Progress : MonoBehaviour
{
    public static Progress Instance;
    public float bs_strength, bs_dexterity, bs_constitution, bs_intelligenc, bs_force, bs_resistance;
    public float health = 100, maxHealth = 100, mana = 50, maxMana = 50, resistance;
    public int exp, ring1, ring2, ring3, ring4, currentSaveFile;
    public bool transition;
    /// <summary>The slot's saved game; null for a new character.</summary>
    public GameData saveData;
    void Awake() => Instance = this;
    public void SaveGame() => saveData = new GameData(this);
    public void LoadGame()
    {
        if (saveData == null) { maxHealth = 100 + 10 * bs_constitution; maxMana = 50 + 5 * bs_intelligenc; }
        else
        {
            bs_strength = saveData.bs_strength; bs_dexterity = saveData.bs_dexterity; bs_constitution = saveData.bs_constitution;
            bs_intelligenc = saveData.bs_intelligenc; bs_force = saveData.bs_force; bs_resistance = saveData.bs_resistance;
            maxHealth = saveData.maxHealth; maxMana = saveData.maxMana;
        }
        resistance = bs_resistance; health = maxHealth; mana = maxMana;
    }
}

/// <summary>Refunds every attribute point; the maximums lose what the points gave.</summary>
public class RespecAltar : MonoBehaviour
{
    public void Respec()
    {
        var p = Progress.Instance;
        p.maxHealth -= 10 * p.bs_constitution; p.maxMana -= 5 * p.bs_intelligenc;
        p.bs_strength = p.bs_dexterity = p.bs_constitution = p.bs_intelligenc = p.bs_force = p.bs_resistance = p.resistance = 0;
        if (p.health > p.maxHealth) p.health = p.maxHealth;
        if (p.mana > p.maxMana) p.mana = p.maxMana;
    }
}

public class WeaponScalingMenager : MonoBehaviour
{
    /// <summary>
    /// Damage at a charge of currentLoad (0 to 1): the base damage plus each graded attribute times its grade's
    /// coefficient (grade 1 = D 0.5, C 1, B 1.5, A 2, 5 = S 2.5).
    /// </summary>
    public static float DamageAfterScaling(float baseDamage, float currentLoad, Progress p, WeaponUsage weapon)
    {
        float bonus = 0;
        switch (weapon.strGrade) { case 1: bonus += (float)p.bs_strength * .5f; break; case 2: bonus += (float)p.bs_strength; break; case 3: bonus += (float)p.bs_strength * 1.5f; break; case 4: bonus += (float)p.bs_strength * 2f; break; case 5: bonus += (float)p.bs_strength * 2.5f; break; }
        switch (weapon.dexGrade) { case 1: bonus += (float)p.bs_dexterity * .5f; break; case 2: bonus += (float)p.bs_dexterity; break; case 3: bonus += (float)p.bs_dexterity * 1.5f; break; case 4: bonus += (float)p.bs_dexterity * 2f; break; case 5: bonus += (float)p.bs_dexterity * 2.5f; break; }
        switch (weapon.intGrade) { case 1: bonus += (float)p.bs_intelligenc * .5f; break; case 2: bonus += (float)p.bs_intelligenc; break; case 3: bonus += (float)p.bs_intelligenc * 1.5f; break; case 4: bonus += (float)p.bs_intelligenc * 2f; break; case 5: bonus += (float)p.bs_intelligenc * 2.5f; break; }
        return (baseDamage + bonus) * currentLoad;
    }
}

/// <summary>The held weapon. Its hitbox child, tagged PlayerDamage, is what hits an enemy.</summary>
public class WeaponUsage : MonoBehaviour
{
    public FpsController player;
    public GameObject hitbox, arrowPrefab;
    public bool rangeWeapon, blocking;
    public int strGrade, dexGrade, intGrade;
    /// <summary>currentLoad is the charge (0 to 1); loadTime the seconds held since full charge.</summary>
    public float baseDamage = 10, currentLoad, loadTime, currentDamage, guard = 50, poiseDamage = 10, statusDamage, swordMagic_ManaReq = 20, lungeForce = 2, backstepForce = 1.5f, buffTime;
    public StatusType statusType;
    public void Attack()
    {
        currentDamage = WeaponScalingMenager.DamageAfterScaling(baseDamage, currentLoad, Progress.Instance, this);
        if (currentLoad >= 1 && loadTime <= 0.25f) currentDamage *= 1.2f;
        if (currentLoad >= 1) player.Dash(lungeForce);
    }
    public void Block() { blocking = true; player.Dash(-backstepForce); }
    public void Shoot() => Instantiate(arrowPrefab, transform.position, Quaternion.identity);
    public void OffHandShoot() => Instantiate(arrowPrefab, transform.position, Quaternion.identity);
    public bool SwordMagic()
    {
        var p = Progress.Instance;
        if (p.mana < swordMagic_ManaReq) return false;
        p.mana -= swordMagic_ManaReq; return true;
    }
    public void BuffWeapon(float duration) => buffTime = duration;
    void Update() { if (buffTime > 0) buffTime -= Time.deltaTime; }
}

/// <summary>The player's movement, falls, interaction, spells and items. The ground is at height 0.</summary>
public class FpsController : MonoBehaviour
{
    public float walkSpeed = 4, runSpeed = 6, sprintSpeed = 8, crouchSpeed = 2, jumpPower = 5, interactionRaycastRange = 3;
    /// <summary>A fall higher than a tier deals that tier's damage.</summary>
    public float[] fallingDamageTiers = { 7.5f, 10, 13, 16, 20 }, fallingDamage = { 10, 20, 35, 55, 80 };
    public bool running, sprinting, crouching;
    /// <summary>Forward input from -1 to 1, and the upward speed.</summary>
    public float move, verticalVelocity;
    float peak;
    PlayerHealthController healthController;
    void Start() => healthController = GetComponent<PlayerHealthController>();
    void Update()
    {
        float dt = Time.deltaTime, speed = crouching ? crouchSpeed : sprinting ? sprintSpeed : running ? runSpeed : walkSpeed;
        var p = transform.position; float y = p.y + verticalVelocity * dt;
        verticalVelocity -= 9.81f * dt; if (y > peak) peak = y;
        if (y <= 0)
        {
            for (int i = fallingDamageTiers.Length - 1; i >= 0; i--) if (peak > fallingDamageTiers[i]) { healthController.Damage(fallingDamage[i], 0, 0, 0, 0); break; }
            y = 0; peak = 0; verticalVelocity = 0;
        }
        transform.position = new Vector3(p.x, y, p.z + move * speed * dt);
    }
    public void Jump() { if (transform.position.y <= 0) verticalVelocity = jumpPower; }
    public void Dash(float force) { var p = transform.position; transform.position = new Vector3(p.x, p.y, p.z + force); }
    public bool CanInteract(float distance) => distance <= interactionRaycastRange;
    /// <summary>Casts once the cast button was held for the spell's cast time and the mana suffices.</summary>
    public void Cast(GameObject spellPrefab, float heldTime)
    {
        var spell = spellPrefab.GetComponent<MagicSpell>(); var p = Progress.Instance;
        if (heldTime < spell.castTime || p.mana < spell.manaCost) return;
        p.mana -= spell.manaCost; Instantiate(spellPrefab, transform.position, Quaternion.identity);
    }
    public void UseItem(GameObject item) => Instantiate(item, transform.position, Quaternion.identity);
    public void UseItemFromInventory(GameObject item) => Instantiate(item, transform.position, Quaternion.identity);
}

/// <summary>Hits and statuses on the player. Buildup of 100 starts a status; buildup decays while its status is off.</summary>
public class PlayerHealthController : MonoBehaviour
{
    public WeaponUsage weapon;
    public float poisonLoad, bleedLoad, burnLoad, slowLoad, stunLoad;
    public float poisonTime = 60, bleedTime = 3, burnTime = 20, slowTime = 6, stunTime = 5;
    public float poisonLeft, bleedLeft, burnLeft, slowLeft, stunLeft;
    public void Damage(float damage, float poison, float bleed, float burn, float slow)
    {
        var p = Progress.Instance; float taken = 1 - Mathf.Clamp(p.resistance, 0, 100) / 100;
        if (weapon && weapon.blocking) damage *= (100 - weapon.guard) / 100;
        p.health -= damage;
        poisonLoad += poison * taken; bleedLoad += bleed * taken; burnLoad += burn * taken; slowLoad += slow * taken;
        if (poisonLoad >= 100) { poisonLoad = 0; poisonLeft = poisonTime; }
        if (bleedLoad >= 100) { bleedLoad = 0; bleedLeft = bleedTime; }
        if (burnLoad >= 100) { burnLoad = 0; burnLeft = burnTime; }
        if (slowLoad >= 100) { slowLoad = 0; slowLeft = slowTime; }
    }
    public void AddStun(float amount) { stunLoad += amount; if (stunLoad >= 100) { stunLoad = 0; stunLeft = stunTime; } }
    /// <summary>Active poison, bleed and burn take 77%, 27% and 40% of maximum HP over 60, 3 and 20 seconds.</summary>
    void LateUpdate()
    {
        var p = Progress.Instance; float dt = Time.deltaTime;
        if (poisonLeft > 0) { poisonLeft -= dt; p.health -= p.maxHealth * .77f / 60 * dt; }
        if (bleedLeft > 0) { bleedLeft -= dt; p.health -= p.maxHealth * .27f / 3 * dt; }
        if (burnLeft > 0) { burnLeft -= dt; p.health -= p.maxHealth * .4f / 20 * dt; }
        slowLeft -= dt; stunLeft -= dt;
        if (poisonLeft <= 0) poisonLoad = System.Math.Max(0, poisonLoad - Time.deltaTime * 2.2f);
        if (bleedLeft <= 0) bleedLoad = System.Math.Max(0, bleedLoad - Time.deltaTime * 1.5f);
        if (burnLeft <= 0) burnLoad = System.Math.Max(0, burnLoad - Time.deltaTime * 1f);
        if (slowLeft <= 0) slowLoad = System.Math.Max(0, slowLoad - Time.deltaTime * 3f);
        if (stunLeft <= 0) stunLoad = System.Math.Max(0, stunLoad - Time.deltaTime * 6f);
    }
}

public class ResourcePotion : MonoBehaviour
{
    public ResourceType resourceType;
    /// <summary>The share of the maximum restored.</summary>
    public float amount = .5f;
    public void Drink()
    {
        var p = Progress.Instance;
        if (resourceType == ResourceType.Health) { p.health += p.maxHealth * amount; if (p.health > p.maxHealth) p.health = p.maxHealth; }
        else { p.mana += p.maxMana * amount; if (p.mana > p.maxMana) p.mana = p.maxMana; }
    }
}

public class Enemy : MonoBehaviour
{
    public Progress progress;
    public float health = 100, poise = 100, poisonLoad, bleedLoad, burnLoad;
    public int expDroped = 20, goldDroped = 10;
    public bool isDead;
    /// <summary>Rolls from 1 to 100 (more with luck rings) at or above each threshold drop from dropTier1, 2 or 3.</summary>
    public int[] dropReqTiers = { 50, 80, 95 };
    public GameObject[] dropTier1, dropTier2, dropTier3;
    public GameObject coinPrefab, deathParticleSpwanPoint;
    void Awake() => progress = Progress.Instance;
    /// <summary>A hit from the player's weapon hitbox (tagged PlayerDamage) or a projectile's collider.</summary>
    public void GetDamaged(Collider other)
    {
        if (isDead) return;
        var weapon = other.GetComponentInParent<WeaponUsage>(true); var projectile = other.GetComponent<ProjectileDamage>();
        if (weapon && other.CompareTag("PlayerDamage"))
        {
            health -= weapon.currentDamage; poise -= weapon.poiseDamage;
            if (weapon.statusType == StatusType.Poison) poisonLoad += weapon.statusDamage;
            else if (weapon.statusType == StatusType.Bleed) bleedLoad += weapon.statusDamage;
            else if (weapon.statusType == StatusType.Burn) burnLoad += weapon.statusDamage;
            else if (weapon.statusType == StatusType.Ice) burnLoad = System.Math.Max(0, burnLoad - weapon.statusDamage);
        }
        else if (projectile)
        {
            health -= projectile.damage; poise -= projectile.poiseDamage;
            if (projectile.statusType == StatusType.Poison) poisonLoad += projectile.statusDamage;
            else if (projectile.statusType == StatusType.Bleed) bleedLoad += projectile.statusDamage;
            else if (projectile.statusType == StatusType.Burn) burnLoad += projectile.statusDamage;
            else if (projectile.statusType == StatusType.Ice) burnLoad = System.Math.Max(0, burnLoad - projectile.statusDamage);
        }
        if (health <= 0) { isDead = true; DropItem(); }
    }
    /// <summary>A dead enemy gives its XP and drops its coins.</summary>
    public void DropItem()
    {
        if (!isDead) return;
        progress.exp += expDroped;
        if (coinPrefab) Instantiate(coinPrefab, transform.position, Quaternion.identity).GetComponent<CoinsDropNew>().goldValue = goldDroped;
    }
}

public class CoinsDropNew : MonoBehaviour { public int goldValue; }
public class ProjectileDamage : MonoBehaviour { public float damage = 10, poiseDamage = 5, statusDamage; public StatusType statusType; }
public class UsableItem : MonoBehaviour { }
public class LightSpell : MonoBehaviour { }
public class OneWithWind : MonoBehaviour { }

/// <summary>A cast spell; it ends after spellDuration seconds (9999 and more: never).</summary>
public class MagicSpell : MonoBehaviour
{
    public int id;
    public float castTime = 1, manaCost = 10, spellDuration = 5;
    float end;
    void Start() => end = Time.time + spellDuration;
    void Update() { if (spellDuration < 9999 && Time.time >= end) Destroy(gameObject); }
}
/// <summary>Destroys its object destroyTime seconds after it starts.</summary>
public class ParticleDestoryer : MonoBehaviour
{
    public float destroyTime = 5;
    float end;
    void Start() => end = Time.time + destroyTime;
    void Update() { if (Time.time >= end) Destroy(gameObject); }
}
/// <summary>A spell projectile that flies for customLifeTime seconds and leaves its hit effect.</summary>
public class ProjectileSpell : MonoBehaviour
{
    public MagicSpell magicSpell;
    public float customLifeTime = 3;
    public GameObject hitEffect;
    float end;
    void Start() => end = Time.time + customLifeTime;
    void Update() { if (Time.time >= end) Destroy(gameObject); }
    public void Hit() => Instantiate(hitEffect, transform.position, Quaternion.identity);
}
public class MultiProjectile : MonoBehaviour
{
    public GameObject projectile;
    public int count = 3;
    void Start() { for (int i = 0; i < count; i++) Instantiate(projectile, transform.position, Quaternion.identity); }
}
/// <summary>A thrown consumable that explodes where it lands.</summary>
public class Projectile : MonoBehaviour
{
    public GameObject explosion;
    public void Explode() { Instantiate(explosion, transform.position, Quaternion.identity); Destroy(gameObject); }
}
public class FireRain : MonoBehaviour
{
    public GameObject drop;
    void Start() { if (drop) Instantiate(drop, transform.position, Quaternion.identity); }
}
public class CursedEffigy : MonoBehaviour
{
    public GameObject curse;
    void Start() { if (curse) Instantiate(curse, transform.position, Quaternion.identity); }
}
public class TurretSummonSpawner : MonoBehaviour
{
    public GameObject turret;
    void Start() => Instantiate(turret, transform.position, Quaternion.identity);
}
/// <summary>Beams and cuts that travel projectileSpeed units a second.</summary>
public class AirCut : MonoBehaviour { public int projectileSpeed = 20; public float travelled; void Update() => travelled += projectileSpeed * Time.deltaTime; }
public class RayCastSpell : MonoBehaviour { public int projectileSpeed = 30; public float travelled; void Update() => travelled += projectileSpeed * Time.deltaTime; }
public class DeathBeam : MonoBehaviour { public int projectileSpeed = 40; public float travelled; void Update() => travelled += projectileSpeed * Time.deltaTime; }
/// <summary>Buffs that last duration (Greed) or spellDuration (Torture) seconds.</summary>
public class Greed : MonoBehaviour { public float duration = 10, end; void Start() => end = Time.time + duration; }
public class Torutre : MonoBehaviour { public float spellDuration = 10, end; void Start() => end = Time.time + spellDuration; }
/// <summary>A laser that reaches up to maxLength.</summary>
public class Laser : MonoBehaviour { float maxLength = 10; public float length; void Start() => length = maxLength; }
/// <summary>Weapon powder: buffs the held weapon for buffDuration seconds.</summary>
public class Powders : MonoBehaviour { public float buffDuration = 30; void Start() => FindObjectOfType<WeaponUsage>().BuffWeapon(buffDuration); }
