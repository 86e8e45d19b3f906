/*
 * Builds one inactive, persistent effect template and registers it as a non-pooled effect
 * definition, then spawns copies of it through EffectManager. The server broadcasts impacts to
 * every peer, while a client can spawn an unnetworked lance preview for itself. Each copy runs
 * ImpactEffect, which reads the kind from genericUInt, the direction from start and the radius or
 * length from scale, builds three 49-point line renderers once, and reshapes them every frame
 * until the kind's lifetime ends. Build must run first, because both emitters return early while
 * the template is missing.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Timpanist
{
    // A networked visual event is data only: the peer reads it back through RoR2.EffectManager
    // and therefore never receives or executes a method.
    public static class ImpactVisual
    {
        /// <summary>
        /// Shared template; stays null until Build runs, and both emitters check it.
        /// </summary>
        static GameObject prefab;

        public static void Build(RoR2.ContentManagement.ContentPack pack)
        {
            // The parent is inactive, so the template itself never renders or runs Update, and
            // DontDestroyOnLoad keeps it across scene loads.
            var group = new GameObject("TimpanistEffectTemplates"); group.SetActive(false);
            Object.DontDestroyOnLoad(group);
            prefab = new GameObject("TimpanistAfterbeatImpact");
            prefab.transform.SetParent(group.transform);
            var effect = prefab.AddComponent<EffectComponent>();
            // With scaling off, the transform is not resized and ImpactEffect is left to use the
            // scale value as a radius or length.
            effect.applyScale = false;
            prefab.AddComponent<VFXAttributes>(); prefab.AddComponent<ImpactEffect>();
            // Without pooling, each spawn is a fresh instance, so ImpactEffect's age and
            // initialized flag always start from their defaults.
            pack.effectDefs.Add(new[] { new EffectDef(prefab) { shouldPool = false } });
        }

        public static void Emit(CharacterBody body, Vector3 origin, Vector3 direction, float radius, ImpactKind kind)
        {
            // Only the server emits, and the true argument transmits the effect to clients. The
            // body reference lets each receiver find the controller for the drum strike.
            if (!NetworkServer.active || !prefab) return;
            EffectData data = new EffectData { origin = origin, start = direction, scale = radius, genericUInt = (uint)kind };
            data.SetNetworkedObjectReference(body.gameObject);
            EffectManager.SpawnEffect(prefab, data, true);
        }

        // Predictive local lance owns only the transient line renderer, never the resulting contact event.
        public static void LocalLance(CharacterBody body, Vector3 direction)
        {
            // Headless instances skip this. Passing false keeps the preview on this client only,
            // it carries no body reference, and its length is fixed at 3.5.
            if (Application.isBatchMode || !prefab) return;
            EffectManager.SpawnEffect(prefab, new EffectData {
                origin = body.corePosition, start = direction, scale = 3.5f, genericUInt = (uint)ImpactKind.Lance }, false);
        }
    }

    /// <summary>
    /// Animates one spawned impact and destroys itself once the kind's lifetime has passed.
    /// </summary>
    public sealed class ImpactEffect : MonoBehaviour
    {
        EffectComponent effect;
        Material material;
        LineRenderer[] lines;
        float age;
        bool initialized;
        void Awake() { effect = GetComponent<EffectComponent>(); }

        void Update()
        {
            if (Application.isBatchMode) { Destroy(gameObject); return; }
            // Nothing happens until EffectComponent has supplied the effect data.
            if (!effect || effect.effectData == null) return;
            EffectData data = effect.effectData;
            ImpactKind kind = (ImpactKind)data.genericUInt;
            // Lifetime in seconds: Lance 0.18, Grand 0.50, and 0.32 for every other kind.
            float life = kind == ImpactKind.Lance ? 0.18f : kind == ImpactKind.Grand ? 0.50f : 0.32f;
            if (!initialized) {
                initialized = true;
                Color color = kind == ImpactKind.Afterbeat || kind == ImpactKind.Grand
                    ? new Color(1f, 0.78f, 0.24f) : new Color(0.35f, 0.9f, 1f);
                material = PressureVisual.CreateMaterial(color);
                // If no material can be made, the instance removes itself before any lines exist.
                if (!material) { Destroy(gameObject); return; }
                lines = new LineRenderer[3];
                for (int band = 0; band < 3; band++) {
                    var node = new GameObject("SonicImpactBand"); node.transform.SetParent(transform, false);
                    var line = node.AddComponent<LineRenderer>(); line.sharedMaterial = material;
                    // 49 points give 48 segments, so point / 48 spans 0 to 1 inclusive and the
                    // ring kinds close on themselves.
                    line.positionCount = 49; line.useWorldSpace = true;
                    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    line.receiveShadows = false; lines[band] = line;
                }
                // Only Afterbeat and ChargeContact play a drum strike. Afterbeat uses the right
                // drum at gain 0.8, and ChargeContact the left at 0.6.
                if (kind == ImpactKind.Afterbeat || kind == ImpactKind.ChargeContact) {
                    GameObject target = data.ResolveNetworkedObjectReference(); CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
                    TimpanistController c = body ? body.GetComponent<TimpanistController>() : null;
                    // ImpactSoundAt is shared per controller, so impacts closer than 90 ms make
                    // one strike. Example: contacts at 1.00 s and 1.05 s play only the first.
                    if (c && Time.time - c.ImpactSoundAt > 0.09f) {
                        c.ImpactSoundAt = Time.time;
                        PresentationAudio.Strike(body, kind == ImpactKind.Afterbeat, kind == ImpactKind.Afterbeat ? 0.8f : 0.6f);
                    }
                }
            }
            // t runs from 0 to 1 over the lifetime. Example: a Grand impact at age 0.25 has t =
            // 0.5.
            age += Time.deltaTime; float t = Mathf.Clamp01(age / life);
            // A zero direction falls back to forward. A vertical direction makes the cross product
            // zero, so side falls back to right.
            Vector3 normal = data.start.normalized; if (normal.sqrMagnitude < 0.1f) normal = Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, normal).normalized; if (side.sqrMagnitude < 0.1f) side = Vector3.right;
            Vector3 binormal = Vector3.Cross(normal, side).normalized;
            for (int band = 0; band < 3; band++) {
                // Width shrinks linearly to 0.015. Example: Grand starts at 0.245 and ordinary
                // kinds start at 0.145.
                var line = lines[band]; line.startWidth = line.endWidth = ((kind == ImpactKind.Grand ? 0.23f : 0.13f) * (1f - t) + 0.015f);
                for (int point = 0; point < 49; point++) {
                    float along01 = point / 48f, phaseAngle = along01 * Mathf.PI * 2f, distance, amount;
                    Vector3 a;
                    if (kind == ImpactKind.Lance) {
                        // Fore and aft cross-section rings move as one forward-facing discharge.
                        distance = along01 * data.scale; amount = (1f - along01) * (0.65f + band * 0.3f);
                        // The angle makes one full turn along the length while the radius drops to
                        // zero at the tip, so each band is a conical spiral. Bands start at radius
                        // 0.65, 0.95 and 1.25 and are offset by 2.1 radians.
                        a = data.origin + normal * distance + side * (Mathf.Cos(phaseAngle + band * 2.1f) * amount)
                                        + binormal * (Mathf.Sin(phaseAngle + band * 2.1f) * amount);
                    } else if (kind == ImpactKind.Grand) {
                        // A continuous arc grows forward, with three offset bands.
                        phaseAngle = Mathf.Lerp(-CavalryRules.GrandAngle, CavalryRules.GrandAngle, along01) * Mathf.Deg2Rad;
                        // A unit vector in the normal-side plane that sweeps from minus to plus
                        // GrandAngle across the points.
                        Vector3 ahead = normal * Mathf.Cos(phaseAngle) + side * Mathf.Sin(phaseAngle);
                        // Each band starts 0.07 of the lifetime later and sits on its own layer
                        // along the binormal. Example: at t = 0.5, band 2 reaches 0.36 of the
                        // radius and is offset by 0.8.
                        a = data.origin + ahead * data.scale * Mathf.Clamp01(t - band * 0.07f) + binormal * (band - 1) * (0.3f + t);
                    } else {
                        // ChargeContact shrinks from the full radius to 30% of it. Other ring
                        // kinds expand as the square root of t.
                        float radius = data.scale * (kind == ImpactKind.ChargeContact ? (1f - 0.7f * t) : Mathf.Sqrt(t));
                        // Ring planes use fixed world axes, not the impact direction: horizontal,
                        // vertical, and one tilted 45 degrees.
                        Vector3 up = band == 0 ? Vector3.forward : (band == 1 ? Vector3.up : new Vector3(0f, 0.707f, 0.707f));
                        a = data.origin + (Vector3.right * Mathf.Cos(phaseAngle) + up * Mathf.Sin(phaseAngle)) * radius;
                    }
                    line.SetPosition(point, a);
                }
            }
            // Emission falls from 3 to 0, and only on shaders that expose the property.
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 3f * (1f - t));
            if (age >= life) Destroy(gameObject);
        }
        /// <summary>
        /// Each instance creates its own material, so it destroys that material with itself.
        /// </summary>
        void OnDestroy() { if (material) Destroy(material); }
    }
}
