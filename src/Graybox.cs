/*
 * Builds a primitive-shape placeholder model for a mounted drummer character, along with the
 * per-frame effects that animate it. BuildModel strips the existing model's renderers, LOD groups
 * and hurt boxes, then builds new visuals through Presentation.TryBuild or, if that returns false,
 * through BuildVisual. It then rewires the CharacterModel renderer infos, a single capsule hurt
 * box, a one-entry skin, remapped item display rules and the ChildLocator to point at the new
 * transforms. DrumSurfaceVisual and GrayboxMotion look up TimpanistController lazily through the
 * model's body and read its pitch, flash times and rolling flags each LateUpdate. Child names such
 * as DrumL, HandR and HorseLeg are what tie the builder to both components.
 */
using System;
using RoR2;
using UnityEngine;

namespace Timpanist {
    public static class DisplayRules {
        /// <summary>
        /// Returns a new rule set and leaves the source untouched: the group array and each rules
        /// array are cloned before being changed. A missing source or a null group array yields an
        /// empty array, never null.
        /// </summary>
        public static ItemDisplayRuleSet Mounted(ItemDisplayRuleSet source) {
            ItemDisplayRuleSet rules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            rules.name = "TimpanistMountedDisplayRules";
            if (!source || source.keyAssetRuleGroups == null) {
                rules.keyAssetRuleGroups = Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
                return rules;
            }
            var groups = (ItemDisplayRuleSet.KeyAssetRuleGroup[])source.keyAssetRuleGroups.Clone();
            for (int g = 0; g < groups.Length; g++) {
                // The display rule group is copied out, edited and stored back at the end of the
                // loop, because it is a value type.
                var group = groups[g].displayRuleGroup;
                // Groups with null rules are kept exactly as cloned.
                if (group.rules == null) continue;
                var copied = (ItemDisplayRule[])group.rules.Clone();
                for (int i = 0; i < copied.Length; i++) {
                    // A null child name becomes an empty string, which matches no keyword and so
                    // falls through to SaddleBack.
                    string child = (copied[i].childName ?? "").ToLowerInvariant();
                    // Side test example: "ThighL" lowercases to "thighl", which ends in "l", so it
                    // maps to HorseFlankL. "CalfR" maps to HorseFlankR.
                    bool left = child.EndsWith("l") || child.Contains("left");
                    // The order of tests matters. "upperarm" is checked before "arm", which it
                    // contains, so "UpperArmL" becomes ShoulderL and not ForearmL. Head, Chest and
                    // Neck ignore the side.
                    copied[i].childName = child.Contains("head") ? "Head" : child.Contains("chest") ? "Chest" : child.Contains("neck") ? "Neck" :
                        child.Contains("upperarm") || child.Contains("shoulder") ? left ? "ShoulderL" : "ShoulderR" :
                        child.Contains("arm") || child.Contains("hand") ? left ? "ForearmL" : "ForearmR" :
                        child.Contains("thigh") || child.Contains("calf") || child.Contains("foot") ? left ? "HorseFlankL" : "HorseFlankR" :
                        child.Contains("pelvis") ? left ? "HipL" : "HipR" : "SaddleBack";
                    // Keeps each display near its new anchor. For example, (0.3, 0.4, 0), with
                    // magnitude 0.5, is scaled to (0.138, 0.184, 0), with magnitude 0.23. Shorter
                    // offsets are unchanged.
                    copied[i].localPos = Vector3.ClampMagnitude(copied[i].localPos, 0.23f);
                }
                group.rules = copied;
                groups[g].displayRuleGroup = group;
            }
            rules.keyAssetRuleGroups = groups;
            return rules;
        }
    }

    /// <summary>
    /// Gives each drum a tinted pitch ring and a mallet trail. Index 0 is the left (Low) side and
    /// index 1 the right (High) side. This component owns the two materials and destroys them on
    /// teardown.
    /// </summary>
    public sealed class DrumSurfaceVisual : MonoBehaviour {
        private readonly Material[] materials = new Material[2];
        private readonly LineRenderer[] rings = new LineRenderer[2];
        private readonly TrailRenderer[] trails = new TrailRenderer[2];
        private CharacterModel model;
        private TimpanistController c;
        private void Start() {
            // Only the CharacterModel is cached here. The controller is resolved in LateUpdate,
            // retried every frame until it is found.
            model = GetComponentInParent<CharacterModel>();
            // Without a template nothing is created. All array slots stay null, and LateUpdate's
            // null checks skip them.
            if (!PressureVisual.Template) return;
            var transforms = GetComponentsInChildren<Transform>();
            for (int n = 0; n < 2; n++) {
                // Each side gets its own material so the two colors can change independently. The
                // material is stored before the transform search, so OnDestroy frees it even if
                // the drum or hand is missing.
                materials[n] = PressureVisual.CreateMaterial(PressureVisual.ColorFor(n == 0 ? Tuning.Low : Tuning.High));
                string side = n == 0 ? "L" : "R";
                Transform drum = null, hand = null;
                // Searches every descendant. If names repeat, the last match wins.
                foreach (var t in transforms) {
                    if (t.name == "Drum" + side) drum = t;
                    if (t.name == "Hand" + side) hand = t;
                }
                if (drum) {
                    var go = new GameObject("PitchRing" + side);
                    go.transform.SetParent(drum, false);
                    // BuildVisual's head cylinder is 2 × 0.008 = 0.016 thick and centered on the
                    // drum anchor, so its top is at 0.008. The ring at 0.012 sits just above it.
                    go.transform.localPosition = Vector3.up * 0.012f;
                    var line = go.AddComponent<LineRenderer>();
                    line.sharedMaterial = materials[n];
                    line.useWorldSpace = false;
                    // 33 points draw 32 segments. The last point, at angle 2π, repeats the first
                    // and closes the circle without setting loop.
                    line.positionCount = 33;
                    line.widthMultiplier = 0.018f;
                    // Each radius sits inside the rim of BuildVisual's head. The left head is
                    // 0.7366 wide, radius 0.3683, against a ring of 0.342.
                    float radius = n == 0 ? 0.342f : 0.305f;
                    for (int k = 0; k < 33; k++) {
                        float angle = k * Mathf.PI * 2f / 32f;
                        line.SetPosition(k, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                    }
                    rings[n] = line;
                }
                if (hand) {
                    var go = new GameObject("MalletTrail" + side);
                    go.transform.SetParent(hand, false);
                    // Mirrored in x and pushed forward along local z toward where BuildVisual puts
                    // the mallet felt (z 0.35).
                    go.transform.localPosition = new Vector3(n == 0 ? -.04f : .04f, -.1f, .295f);
                    var trail = go.AddComponent<TrailRenderer>();
                    trail.sharedMaterial = materials[n];
                    trail.time = 0.10f; trail.startWidth = 0.028f; trail.endWidth = 0f;
                    // Starts off. LateUpdate decides emission every frame.
                    trail.minVertexDistance = 0.025f; trail.emitting = false;
                    trails[n] = trail;
                }
            }
        }
        private void LateUpdate() {
            if (!c && model && model.body) c = model.body.GetComponent<TimpanistController>();
            for (int n = 0; n < 2; n++) {
                // Without a controller, the fixed Low and High tunings give the colors.
                var color = PressureVisual.ColorFor(c ? c.Pitch(n == 1) : (n == 0 ? Tuning.Low : Tuning.High));
                // Evaluated before any use of c's members, so a null controller gives false and
                // later uses of c are guarded.
                bool alive = c && c.Body.healthComponent.alive;
                // hit falls linearly from 1 to 0 over 0.35 s after the side's flash time. At 0.1 s
                // it is 1 − 0.1/0.35 ≈ 0.71; after 0.35 s it clamps to 0.
                float hit = c ? Mathf.Clamp01(1f - (Time.time - (n == 0 ? c.LeftFlash : c.RightFlash)) / .35f) : 0f;
                // The conditional binds last, so the test is alive and bit n of VisualMask. When
                // set, alpha pulses between 0.45 and 0.85 at 24 rad/s. Otherwise it rests at 0.12
                // and rises to 0.92 on a fresh hit.
                float active = alive && (c.VisualMask & 1 << n) != 0 ? .65f + .2f * Mathf.Sin(Time.time * 24f) : .12f + hit * .8f;
                color.a = alive ? active : .12f;
                // For 0.55 s after GrandFlash, the color is pulled 15–55% toward white.
                bool grand = c && Time.time - c.GrandFlash < .55f;
                if (grand) color = Color.Lerp(color, Color.white, .35f + .2f * Mathf.Sin(Time.time * 7f));
                var m = materials[n];
                if (m) {
                    // Each property is set only if the shader has it, so any template shader
                    // works.
                    if (m.HasProperty("_Color")) m.SetColor("_Color", color);
                    if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", color);
                    // Emission power is fixed at 3 during a grand flash; otherwise it runs from 1
                    // to 4 with hit.
                    if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", grand ? 3f : 1f + hit * 3f);
                }
                if (rings[n]) {
                    rings[n].startColor = rings[n].endColor = color;
                    // Replaces the 0.018 width set in Start from the first frame on, ranging from
                    // 0.035 to 0.095.
                    rings[n].widthMultiplier = .035f + hit * .06f;
                }
                if (trails[n]) {
                    // Trails emit while alive and either rolling or with hit above 0.1, which is
                    // about the first 0.315 s after a flash.
                    trails[n].emitting = alive && (c.VisualRolling || hit > .1f);
                    // Alpha is overwritten only after the material and ring have used it, so the
                    // trail fades from 0.65 at the head to 0 at the tail.
                    color.a = .65f; trails[n].startColor = color; color.a = 0f; trails[n].endColor = color;
                }
            }
        }
        private void OnDestroy() {
            // Destroys only the materials this component stored in Start.
            foreach (var m in materials) if (m) Destroy(m);
        }
    }

    /// <summary>
    /// Static palette and helpers that build the placeholder model out of primitives, generated
    /// meshes and solid-color materials.
    /// </summary>
    public static class Graybox {
        public static readonly Color Green = new Color32(0x32, 0x91, 0x72, 0xff);
        public static readonly Color Copper = new Color32(0xe8, 0x9d, 0x58, 0xff);
        public static readonly Color Ivory = new Color32(0xff, 0xee, 0xc8, 0xff);
        public static readonly Color Metal = new Color32(0x8e, 0xad, 0xba, 0xff);
        public static readonly Color Bay = new Color32(0x7c, 0x4e, 0x33, 0xff);
        public static readonly Color Black = new Color32(0x29, 0x31, 0x38, 0xff);
        /// <summary>
        /// Copies the template, or uses the Standard shader when there is none. Every property is
        /// guarded so either shader works. Emission is 30% of the base color at low power, and the
        /// normal map is cleared.
        /// </summary>
        public static Material Material(Material template, Color color) {
            Material m = template ? new Material(template) : new Material(Shader.Find("Standard"));
            m.name = "TimpanistGraybox_" + ColorUtility.ToHtmlStringRGB(color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (m.HasProperty("_NormalTex")) m.SetTexture("_NormalTex", null);
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", color * 0.3f);
            if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", 0.4f);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.3f);
            if (m.HasProperty("_NormalStrength")) m.SetFloat("_NormalStrength", 0f);
            return m;
        }
        public static Transform Part(Transform parent, string name,
            PrimitiveType type, Vector3 position, Vector3 scale, Material mat) {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // Passing false keeps the given position and scale in the parent's local space.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = scale;
            // DestroyImmediate removes the primitive's collider before returning, so parts take no
            // part in physics.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go.transform;
        }
        /// <summary>
        /// Draws a 64×64 disc centered at 31.5 so both halves are symmetric. Pixel (31, 5) lies
        /// about 26.5 from the center, so it falls in the colored ring (23–29). Beyond 29 is
        /// transparent; inside 23 is Ivory.
        /// </summary>
        public static Sprite Icon(Color color) {
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f));
                    t.SetPixel(x, y, r > 29f ? Color.clear : r > 23f ? color : Ivory);
                }
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        }
        /// <summary>
        /// Old renderers and LOD groups are destroyed before the new visual is built, so the
        /// renderer scan after the build sees only new geometry. Old hurt boxes are only
        /// deactivated.
        /// </summary>
        public static void BuildModel(GameObject body, Transform model, Material template) {
            var cm = model.GetComponent<CharacterModel>();
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var lod in model.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            foreach (var h in model.GetComponentsInChildren<HurtBox>(true)) h.gameObject.SetActive(false);
            model.localPosition = Vector3.zero;
            model.localScale = Vector3.one;
            Transform visual = Content.Anchor(model, "TimpanistGraybox", Vector3.zero);
            // When the presentation builds successfully, the primitive visual and GrayboxMotion
            // are skipped.
            bool presented = Presentation.TryBuild(visual, template);
            if (!presented) BuildVisual(visual, template);
            // Inactive renderers are included (true), so hidden parts still get renderer infos.
            var renderers = visual.GetComponentsInChildren<Renderer>(true);
            var infos = new CharacterModel.RendererInfo[renderers.Length];
            for (int i = 0; i < infos.Length; i++) infos[i] = new CharacterModel.RendererInfo {
                renderer = renderers[i], defaultMaterial = renderers[i].sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, hideOnDeath = true
            };
            cm.baseRendererInfos = infos;
            cm.baseLightInfos = Array.Empty<CharacterModel.LightInfo>();
            // Remaps item display child names onto anchors BuildVisual creates, such as ShoulderL
            // or SaddleBack.
            cm.itemDisplayRuleSet = DisplayRules.Mounted(cm.itemDisplayRuleSet);
            var group = model.GetComponent<HurtBoxGroup>();
            // The anchor sits 1.1 up and the capsule is 2.2 tall, so the hit volume spans roughly
            // 0 to 2.2 above the model root, with a radius of 0.48.
            var hurtAnchor = Content.Anchor(model, "TimpanistHurtCapsule", new Vector3(0f, 1.1f, 0f));
            hurtAnchor.gameObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtAnchor.gameObject.AddComponent<CapsuleCollider>();
            capsule.radius = .48f; capsule.height = 2.2f; capsule.isTrigger = false;
            var box = hurtAnchor.gameObject.AddComponent<HurtBox>();
            box.healthComponent = body.GetComponent<HealthComponent>();
            box.isBullseye = true; box.hurtBoxGroup = group; box.indexInGroup = 0;
            // One hurt box is both main and bullseye. indexInGroup 0 matches its place in the
            // one-element array.
            group.hurtBoxes = new[] { box }; group.mainHurtBox = box; group.bullseyeCount = 1;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "ValnetixTimpanistDefault"; skin.nameToken = "TIMPANIST_DEFAULT";
            skin.rootObject = model.gameObject; skin.icon = Icon(Copper);
            skin.baseSkins = Array.Empty<SkinDef>();
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            // The skin shares the same renderer info array as the CharacterModel, and both
            // parameter fields point to the same params object.
            skinParams.name = "ValnetixTimpanistDefaultParams"; skinParams.rendererInfos = infos;
            skinParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
            skinParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            skin.skinDefParams = skinParams;
            skin.optimizedSkinDefParams = skinParams;
            var skinController = model.GetComponent<ModelSkinController>() ??
                model.gameObject.AddComponent<ModelSkinController>();
            // Replaces any existing skins with this single default.
            skinController.skins = new[] { skin };
            if (!presented) visual.gameObject.AddComponent<GrayboxMotion>();
            var locator = model.GetComponent<ChildLocator>();
            var list = new System.Collections.Generic.List<ChildLocator.NameTransformPair>();
            // Registers every transform under the visual, including the root, by its own name.
            // Repeated names such as Upper, Lower and Hoof each appear once per leg.
            foreach (var t in visual.GetComponentsInChildren<Transform>())
                list.Add(new ChildLocator.NameTransformPair { name = t.name, transform = t });
            // transformPairs is non-public, so it is assigned through reflection. This replaces
            // all existing pairs.
            typeof(ChildLocator).GetField("transformPairs",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(locator, list.ToArray());
        }
        /// <summary>
        /// Six shared materials, one per palette color. Positions are in root space with y up and
        /// the horse facing +z (the head is at z ≈ 1).
        /// </summary>
        public static void BuildVisual(Transform root, Material template) {
            var greenM = Material(template, Green); var copperM = Material(template, Copper);
            var ivoryM = Material(template, Ivory); var metalM = Material(template, Metal);
            var bayM = Material(template, Bay); var blackM = Material(template, Black);

            Part(root, "HorseTorso", PrimitiveType.Sphere, new Vector3(0f, 1.08f, -0.12f), new Vector3(0.61f, 0.72f, 1.55f), bayM);
            Part(root, "HorseNeck", PrimitiveType.Capsule, new Vector3(0f, 1.38f, 0.66f), new Vector3(0.35f, 0.48f, 0.42f), bayM).localRotation = Quaternion.Euler(28f, 0f, 0f);
            Part(root, "HorseHead", PrimitiveType.Cube, new Vector3(0f, 1.72f, 0.99f), new Vector3(0.26f, 0.39f, 0.44f), bayM);
            Part(root, "Muzzle", PrimitiveType.Sphere, new Vector3(0f, 1.55f, 1.22f), new Vector3(0.25f, 0.23f, 0.37f), bayM);
            Part(root, "HorseFaceArmor", PrimitiveType.Cube, new Vector3(0f, 1.82f, 1.1f), new Vector3(0.23f, 0.14f, 0.28f), metalM);
            for (int side = -1; side <= 1; side += 2) {
                Part(root, "Ear" + side, PrimitiveType.Capsule, new Vector3(side * 0.105f, 1.98f, 0.88f), new Vector3(0.07f, 0.12f, 0.09f), bayM);
                Part(root, "Eye" + side, PrimitiveType.Sphere, new Vector3(side * 0.135f, 1.77f, 1.02f), Vector3.one * 0.045f, blackM);
                // Legs are created in the order side −1 front −1, −1 1, 1 −1, 1 1. Front 1 gives z
                // 0.45 and front −1 gives z −0.69.
                for (int front = -1; front <= 1; front += 2) {
                    var leg = Content.Anchor(root, "HorseLeg" + side + "_" + front, new Vector3(side * .24f, 1.04f, front * .57f - .12f));
                    Part(leg, "Upper", PrimitiveType.Capsule, new Vector3(0f, -0.25f, 0f), new Vector3(0.14f, 0.25f, 0.17f), bayM);
                    Part(leg, "Lower", PrimitiveType.Capsule, new Vector3(0f, -0.7f, 0.02f), new Vector3(0.1f, 0.24f, 0.11f), bayM);
                    // A cube of height 0.13 centered at −0.98 bottoms out at −1.045, so from an
                    // anchor at 1.04 the hoof reaches y ≈ −0.005, the ground.
                    Part(leg, "Hoof", PrimitiveType.Cube, new Vector3(0f, -0.98f, .05f), new Vector3(.16f, .13f, .23f), blackM);
                }
            }
            Part(root, "Mane", PrimitiveType.Cube, new Vector3(0f, 1.64f, 0.61f), new Vector3(0.11f, 0.48f, 0.15f), blackM);
            Part(root, "Tail", PrimitiveType.Capsule, new Vector3(0f, .85f, -1.05f), new Vector3(.12f, .45f, .13f), blackM).localRotation = Quaternion.Euler(-25f, 0f, 0f);
            Part(root, "SaddleCloth", PrimitiveType.Cube, new Vector3(0f, 1.36f, -.15f), new Vector3(.69f, .12f, .75f), greenM);
            Part(root, "Saddle", PrimitiveType.Cube, new Vector3(0f, 1.45f, -.15f), new Vector3(.48f, .14f, .57f), blackM);
            Part(root, "RiderPelvis", PrimitiveType.Cube, new Vector3(0f, 1.57f, -.17f), new Vector3(.34f, .2f, .3f), metalM);
            Part(root, "RiderTorso", PrimitiveType.Capsule, new Vector3(0f, 1.89f, -.13f), new Vector3(.4f, .24f, .28f), metalM);
            Part(root, "Tabard", PrimitiveType.Cube, new Vector3(0f, 1.8f, 0.025f), new Vector3(.22f, .36f, .035f), greenM);
            Part(root, "Helmet", PrimitiveType.Sphere, new Vector3(0f, 2.24f, -.08f), new Vector3(.28f, .3f, .29f), metalM);
            Part(root, "Visor", PrimitiveType.Cube, new Vector3(0f, 2.26f, 0.065f), new Vector3(.23f, .045f, .02f), blackM);
            Part(root, "HelmetRidge", PrimitiveType.Cube, new Vector3(0f, 2.4f, -.09f), new Vector3(.035f, .055f, .24f), metalM);
            for (int side = -1; side <= 1; side += 2) {
                // A negative x side is named L. DrumSurfaceVisual and GrayboxMotion find drums and
                // hands by these suffixes.
                string s = side < 0 ? "L" : "R";
                Part(root, "Thigh" + s, PrimitiveType.Capsule, new Vector3(side * .32f, 1.4f, -.06f), new Vector3(.16f, .24f, .2f), metalM).localRotation = Quaternion.Euler(-25f, 0f, side * 20f);
                Part(root, "Boot" + s, PrimitiveType.Capsule, new Vector3(side * .38f, 1.05f, .04f), new Vector3(.14f, .2f, .17f), metalM);
                Part(root, "Cradle" + s, PrimitiveType.Cube, new Vector3(side * .43f, 1.18f, .28f), new Vector3(.22f, .1f, .48f), metalM);
                Part(root, "Banner" + s, PrimitiveType.Cube, new Vector3(side * .72f, 1.07f, .35f), new Vector3(.035f, .36f, .22f), greenM);
                var drum = Content.Anchor(root, "Drum" + s, new Vector3(side * .55f, 1.47f, .35f));
                drum.localRotation = Quaternion.Euler(-8f, 0f, 0f);
                // The left drum is wider and, per the bowl call, deeper than the right.
                float h = side < 0 ? 0.7366f : 0.6604f;
                Bowl(drum, h, side < 0 ? .42f : .38f, copperM);
                // A unit cylinder scaled by h gives a head h wide. The hoop is 0.035 wider and
                // 0.023 lower, so it shows as a rim.
                var head = Part(drum, "DrumHead" + s, PrimitiveType.Cylinder, Vector3.zero, new Vector3(h, .008f, h), ivoryM);
                var hoop = Part(drum, "Hoop" + s, PrimitiveType.Cylinder, new Vector3(0f, -0.023f, 0f), new Vector3(h + .035f, .014f, h + .035f), copperM);
                Part(root, "Pedal" + s, PrimitiveType.Cube, new Vector3(side * .4f, .9f, .15f), new Vector3(.14f, .025f, .2f), metalM);
                Part(root, "Linkage" + s, PrimitiveType.Cylinder, new Vector3(side * .47f, 1.08f, .2f), new Vector3(.025f, .17f, .025f), metalM);
                var arm = Content.Anchor(root, "Arm" + s, new Vector3(side * .25f, 2f, -.12f));
                Part(arm, "UpperArm", PrimitiveType.Capsule, new Vector3(side * .08f, -.13f, .055f), new Vector3(.14f, .17f, .14f), metalM);
                Part(arm, "Forearm", PrimitiveType.Capsule, new Vector3(side * .16f, -.29f, .13f), new Vector3(.12f, .13f, .12f), metalM);
                // Hands are direct children of the root, not of the arm anchors, so GrayboxMotion
                // can rotate them without moving the arms.
                var hand = Content.Anchor(root, "Hand" + s, new Vector3(side * .46f, 1.61f, -.015f));
                Part(hand, "Gauntlet", PrimitiveType.Sphere, Vector3.zero, new Vector3(.11f, .1f, .12f), metalM);
                Part(hand, "MalletShaft" + s, PrimitiveType.Cylinder, new Vector3(0f, -.01f, .17f), new Vector3(.018f, .17f, .018f), copperM).localRotation = Quaternion.Euler(90f, 0f, 0f);
                Part(hand, "Felt" + s, PrimitiveType.Sphere, new Vector3(0f, -.01f, .35f), Vector3.one * .05f, ivoryM);
            }
            // Named anchors for item displays and the ChildLocator. Head is at 2.4 and
            // EquipmentMount is behind at z −0.65; every other name shares the point (0, 1.65,
            // −0.2).
            foreach (string n in new[] { "Head", "Neck", "Chest", "BackUpper", "BackLower", "ShoulderL", "ShoulderR", "ForearmL", "ForearmR", "HipL", "HipR", "SaddleRearL", "SaddleRearR", "SaddleBack", "HorseChest", "HorseFlankL", "HorseFlankR", "DrumFrameL", "DrumFrameR", "EquipmentMount", "OrbitCenter" }) {
                Content.Anchor(root, n, n == "Head" ? new Vector3(0f, 2.4f, -.08f) :
                    n == "EquipmentMount" ? new Vector3(0f, 1.5f, -.65f) :
                    new Vector3(0f, 1.65f, -.2f));
            }
        }
        static void Bowl(Transform parent, float diameter, float depth, Material mat) {
            // Lower spherical cap; the open side receives the parchment head.
            var vertices = new Vector3[(8 + 1) * (24 + 1)];
            var triangles = new System.Collections.Generic.List<int>();
            for (int lat = 0; lat <= 8; lat++) {
                // lat 0 gives v = 0, a point at y = −depth with zero radius. lat 8 gives v = π/2,
                // the rim at y = 0 with radius diameter/2, level with the drum anchor.
                float v = lat / 8f * Mathf.PI * .5f;
                for (int lon = 0; lon <= 24; lon++) {
                    float u = lon / 24f * Mathf.PI * 2f;
                    vertices[lat * 25 + lon] = new Vector3(
                        Mathf.Sin(v) * Mathf.Cos(u) * diameter * .5f,
                        -Mathf.Cos(v) * depth,
                        Mathf.Sin(v) * Mathf.Sin(u) * diameter * .5f);
                    if (lat < 8 && lon < 24) {
                        int a = lat * 25 + lon;
                        // Two triangles per quad, 8 × 24 quads, for 384 triangles in total.
                        triangles.AddRange(new[] { a, a + 25, a + 1, a + 1, a + 25, a + 26 });
                    }
                }
            }
            var mesh = new Mesh { name = "TimpanistBowl" };
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject("CopperBowl");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }

    /// <summary>
    /// Swings the horse legs with ground speed and the hands with drum hits or rolls. It is added
    /// only to the primitive visual.
    /// </summary>
    public sealed class GrayboxMotion : MonoBehaviour {
        private TimpanistController c;
        private Transform left, right;
        private Transform[] legs;
        private float phase;
        private void Start() {
            c = GetComponentInParent<TimpanistController>();
            // Find with a bare name checks direct children only.
            left = transform.Find("HandL"); right = transform.Find("HandR");
            var l = new System.Collections.Generic.List<Transform>();
            // Only direct children whose names start with HorseLeg are collected, in sibling
            // order.
            foreach (Transform t in transform) if (t.name.StartsWith("HorseLeg")) l.Add(t);
            legs = l.ToArray();
        }
        private void LateUpdate() {
            // Falls back to the CharacterModel's body when no controller is found among the
            // parents. It retries every frame and does nothing until one is found.
            if (!c) {
                var model = GetComponentInParent<CharacterModel>();
                if (model && model.body) c = model.body.GetComponent<TimpanistController>();
                if (!c) return;
            }
            // Only horizontal speed counts. The phase advances 2.2 radians per meter traveled.
            float speed = Vector3.ProjectOnPlane(c.Body.characterMotor.velocity, Vector3.up).magnitude;
            phase += Time.deltaTime * speed * 2.2f;
            for (int i = 0; i < legs.Length; i++) {
                var t = legs[i];
                // Legs 0 and 3 swing together and legs 1 and 2 swing half a cycle later. With
                // BuildVisual's creation order, that pairs diagonally opposite legs.
                float pair = i == 0 || i == 3 ? phase : phase + Mathf.PI;
                // The swing amplitude is 4° per unit of speed, capped at 30°. A speed of 5 gives
                // 20°, and a speed of 10 or more gives 30°.
                t.localRotation = Quaternion.Euler(Mathf.Sin(pair) * Mathf.Min(speed * 4f, 30f), 0f, 0f);
            }
            // A roll oscillates at 24 rad/s, with the right hand mirrored so the hands alternate.
            // Otherwise each hand makes one 0.3 s stroke. At 0.075 s the value is sin(0.25π) ≈
            // 0.71, about 15.6°; the peak is at 0.15 s, and it returns to 0 at 0.3 s.
            float targetL = c.VisualRolling ? Mathf.Sin(Time.time * 24f) : Mathf.Sin(Mathf.Clamp01((Time.time - c.LeftFlash) / .3f) * Mathf.PI);
            float targetR = c.VisualRolling ? -targetL : Mathf.Sin(Mathf.Clamp01((Time.time - c.RightFlash) / .3f) * Mathf.PI);
            left.localRotation = Quaternion.Euler(targetL * 22f, 0f, 0f);
            right.localRotation = Quaternion.Euler(targetR * 22f, 0f, 0f);
        }
    }
}
