// Stand-in for the Eye of Secrets Passive mod, which can't be had here: a plug-in whose aura collider, made anew in each
// scene, keeps the radius configured in its own settings every frame.
using BepInEx;
using UnityEngine;

[BepInPlugin("local.renrozo.eyeofsecretspassive", "Eye of Secrets Passive", "1.0.0")]
public class EyeOfSecretsPassive : BaseUnityPlugin
{
    public SphereCollider auraCollider;
    float radius;
    void Awake() => radius = Config.Bind("Aura", "Radius", 0.5f, "Secret detection radius in world units.").Value;
    void Update()
    {
        if (!auraCollider) auraCollider = new GameObject("Eye of Secrets aura").AddComponent<SphereCollider>();
        auraCollider.radius = radius;
    }
}
