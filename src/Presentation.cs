/*
 * Loads a skinned character model from three binary LOD files next to the plugin. LOD 0 defines a
 * single skeleton that the other LODs must match, and eight single-color materials are shared by
 * every LOD. The renderers are wrapped in a LODGroup together with motion, audio and drum-surface
 * components. On any read or validation error, everything created is torn down and false is
 * returned. PresentationAudio links a custom PCM output to the character's controller. It opens
 * the output lazily when allowed, remixes it each frame by camera distance and pan, plays strikes,
 * and releases it whenever context, focus or pause state stops playback.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Timpanist
{
    internal static class PluginExtensions
    {
        public static bool AnyPluginNamed(this IEnumerable<BepInEx.PluginInfo> items, string name)
        {
            // Case-insensitive substring match on each plugin's metadata name.
            foreach (var p in items) if (p.Metadata.Name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
    public static class Presentation
    {
        /// <summary>
        /// Index equals the material id stored in the file. The eight entries match the material
        /// bound checked while parsing.
        /// </summary>
        static readonly Color[] colors = {
            Graybox.Bay, Graybox.Black, Graybox.Metal, Graybox.Copper, Graybox.Ivory, Graybox.Green,
            new Color32(200, 172, 98, 255), new Color32(169, 130, 83, 255) };

        public static string AssetPath(string name)
        {
            // Assets are resolved relative to the folder holding the plugin assembly.
            return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", name);
        }
        static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        static string ReadName(BinaryReader r) {
            // Length is validated before ReadBytes, so a negative or oversized value fails fast.
            int n = r.ReadInt32(); if (n < 0 || n > 256) throw new InvalidDataException("Invalid node name");
            return Encoding.UTF8.GetString(r.ReadBytes(n)); }

        public static bool TryBuild(Transform root, Material template)
        {
            // Only LOD 0 is checked here. A missing LOD 1 or 2 throws inside the try and takes the
            // fallback path.
            string path = AssetPath("character-lod0.timp");
            if (!File.Exists(path)) return false;
            // Tracks materials and meshes, which are not children of the group and would otherwise
            // outlive a failed build.
            var objects = new List<Object>();
            var group = new GameObject("TimpanistPresentation"); group.transform.SetParent(root, false);
            try {
            var materials = new Material[8];
            for (int m = 0; m < 8; m++) { materials[m] = Graybox.Material(template, colors[m]); objects.Add(materials[m]); }
            Transform[] bones = null; var renderers = new List<Renderer>();
            var lodRenderers = new Renderer[3][];
            for (int lod = 0; lod < 3; lod++)
            using (var r = new BinaryReader(File.OpenRead(AssetPath("character-lod" + lod + ".timp")))) {
            // Layout: 8-byte magic, bone count, bones, part count, parts. The check below requires
            // the file to be consumed exactly.
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TIMP0001") throw new InvalidDataException("Unknown mesh format");
            int boneCount = r.ReadInt32(); if (boneCount < 1 || boneCount > 100) throw new InvalidDataException("Skeleton budget");
            // Bones are created only from LOD 0. Later LODs must match the bone count and each
            // bone's name.
            if (lod == 0) bones = new Transform[boneCount];
            else if (boneCount != bones.Length) throw new InvalidDataException("LOD skeleton mismatch");
            for (int b = 0; b < boneCount; b++) {
                string name = ReadName(r); int parent = r.ReadInt32(); Vector3 lp = ReadVector(r);
                Quaternion lq = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                Vector3 ls = ReadVector(r);
                // A parent must come before its child, so bones[parent] already exists; -1 marks a
                // root placed under the group.
                if (parent >= b || parent < -1) throw new InvalidDataException("Skeleton order");
                if (lod == 0) {
                    bones[b] = new GameObject(name).transform;
                    bones[b].SetParent(parent < 0 ? group.transform : bones[parent], false);
                    bones[b].localPosition = lp; bones[b].localRotation = lq; bones[b].localScale = ls;
                } else if (bones[b].name != name) throw new InvalidDataException("LOD bone identity");
            }
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var weights = new List<BoneWeight>();
            var triangles = new List<int>[8]; for (int m = 0; m < 8; m++) triangles[m] = new List<int>();
            int partCount = r.ReadInt32(); if (partCount < 1 || partCount > 512) throw new InvalidDataException("Part count");
            for (int p = 0; p < partCount; p++) {
                // The part name is read and discarded. Each part is rigidly bound to one bone
                // through a single weight of 1.
                ReadName(r); int bone = r.ReadInt32(), material = r.ReadInt32(), vc = r.ReadInt32();
                if (bone < 0 || bone >= boneCount || material < 0 || material >= 8 || vc < 0 || vc > 65000)
                    throw new InvalidDataException("Mesh budget");
                int baseVertex = vertices.Count;
                for (int v = 0; v < vc; v++) {
                    vertices.Add(ReadVector(r)); normals.Add(ReadVector(r));
                    weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
                }
                int ic = r.ReadInt32(); if (ic < 0 || ic > 120000 || ic % 3 != 0) throw new InvalidDataException("Triangle budget");
                for (int i = 0; i < ic; i++) {
                    // Indices are local to the part and are shifted by baseVertex. Example: after
                    // 100 earlier vertices, index 5 becomes 105.
                    int index = r.ReadInt32(); if (index < 0 || index >= vc) throw new InvalidDataException("Mesh index");
                    triangles[material].Add(baseVertex + index);
                }
            }
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing mesh data");
            var bind = new Matrix4x4[boneCount];
            // Bind poses come from the rest transforms just built, expressed relative to the
            // group.
            for (int b = 0; b < boneCount; b++) bind[b] = bones[b].worldToLocalMatrix * group.transform.localToWorldMatrix;
            lodRenderers[lod] = new Renderer[8];
            for (int m = 0; m < 8; m++) {
                // 32-bit indices are needed because the combined vertex list can exceed 65535 (up
                // to 512 parts of 65000 vertices each).
                var mesh = new Mesh { name = "TimpanistLOD" + lod + "Material" + m, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                objects.Add(mesh);
                // All eight meshes share the full vertex list. Each keeps only its own material's
                // triangles, which may be none.
                mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.boneWeights = weights.ToArray();
                mesh.bindposes = bind; mesh.SetTriangles(triangles[m], 0); mesh.RecalculateBounds();
                var part = new GameObject(mesh.name); part.transform.SetParent(group.transform, false);
                var renderer = part.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh; renderer.sharedMaterial = materials[m]; renderer.bones = bones; renderer.rootBone = bones[0];
                // Fixed local bounds, so culling does not follow the animated pose.
                renderer.localBounds = new Bounds(new Vector3(0f, 1.2f, 0f), new Vector3(2.4f, 3.3f, 4f));
                renderer.updateWhenOffscreen = false; renderers.Add(renderer); lodRenderers[lod][m] = renderer;
            }
            }
            var lodGroup = group.AddComponent<LODGroup>();
            // Screen-height thresholds: LOD 0 above 0.28, LOD 1 above 0.12, LOD 2 above 0.025,
            // culled below that.
            lodGroup.SetLODs(new[] { new LOD(0.28f, lodRenderers[0]), new LOD(0.12f, lodRenderers[1]), new LOD(0.025f, lodRenderers[2]) });
            lodGroup.RecalculateBounds();
            group.AddComponent<PresentationMotion>(); group.AddComponent<PresentationAudio>();
            group.AddComponent<DrumSurfaceVisual>();
            return true;
            } catch (System.Exception e) {
                // Destroying the group removes the bones and renderers. The tracked list then
                // removes materials and meshes.
                Object.DestroyImmediate(group);
                foreach (var o in objects) if (o) Object.DestroyImmediate(o);
                Plugin.Log("Presentation fallback: " + e); return false; }
        }
    }

    public sealed class PresentationAudio : MonoBehaviour
    {
        bool focused = true, appPaused;
        TimpanistController controller;
        RoR2.CharacterModel model;
        CustomPcmOutput output;
        float retryAt;

        void Awake()
        {
            // The model may not be ready yet, so Context looks it up again on later frames.
            model = GetComponentInParent<RoR2.CharacterModel>();
            focused = UnityEngine.Application.isFocused;
        }

        bool Context()
        {
            if (!model) model = GetComponentInParent<RoR2.CharacterModel>();
            if (!controller && model && model.body) controller = model.body.GetComponent<TimpanistController>();
            // Sound needs a living body with a master during a run, and a resolved controller.
            return controller && controller.Body && controller.Body.master &&
                RoR2.Run.instance && controller.Body.healthComponent && controller.Body.healthComponent.alive;
        }

        bool Allowed()
        {
            // Timescale covers host hitlag/menus. Native menu/background state pauses locally below.
            return Context() && !appPaused && focused && UnityEngine.Time.timeScale > 0.001f;
        }

        void EnsureOutput()
        {
            // Returns early if an output exists, if the two-second retry window is still open, or
            // if playback is not allowed.
            if (output != null || UnityEngine.Time.unscaledTime < retryAt || !Allowed()) return;
            // Throttle creation attempts so a failing output is not retried every frame.
            retryAt = UnityEngine.Time.unscaledTime + 2f;
            output = CustomPcmOutput.TryCreate(Presentation.AssetPath("audio"), Plugin.Log);
        }

        void Update()
        {
            // Messages are pumped every frame, even while silent.
            CustomPcmOutput.PumpMessages(Plugin.Log);
            bool audible = Allowed();
            // Any disallowed frame disposes the output. The next allowed frame recreates it,
            // subject to the retry window.
            if (!audible) { Release(); return; }
            EnsureOutput(); if (output == null) return;
            ApplyMix(); output.PumpLogs();
        }

        // Distance attenuation and stereo pan relative to the first active local camera.
        void ApplyMix()
        {
            float gain = 1f, pan = 0f;
            Camera camera = null;
            foreach (var rig in RoR2.CameraRigController.readOnlyInstancesList)
                if (rig && rig.localUserViewer != null && rig.sceneCam && rig.sceneCam.isActiveAndEnabled) { camera = rig.sceneCam; break; }
            if (camera) {
                Vector3 delta = controller.Body.corePosition - camera.transform.position;
                // Full gain within 3 m, then inverse falloff, faded linearly to zero from 45 m to
                // 55 m. Example: at 13 m gain is about 0.56; at 50 m it is about 0.21 × 0.5.
                float d = delta.magnitude; gain = d <= 3f ? 1f : 1f / (1f + (d - 3f) * 0.08f);
                gain *= UnityEngine.Mathf.Clamp01((55f - d) / 10f);
                // Pan is the cosine between the camera's right axis and the direction to the body:
                // +1 fully right, −1 fully left.
                if (d > 0.01f) pan = UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(camera.transform.right, delta / d), -1f, 1f);
            } else gain = controller.Body.hasEffectiveAuthority ? 1f : 0f;
            // Bit 0 enables the voice pitched with Pitch(false), and bit 1 the voice pitched with
            // Pitch(true). The mask is zero while input is not allowed.
            byte mask = controller.InputAllowed() ? controller.VisualMask : (byte)0;
            output.SetMix(UnityEngine.Mathf.Clamp01(Plugin.AudioVolume.Value) * gain, pan,
                true, (mask & 1) != 0, (byte)controller.Pitch(false),
                (mask & 2) != 0, (byte)controller.Pitch(true), 0.65f);
        }

        /// <summary>
        /// Static entry point used by ImpactEffect. It finds the audio component under the body's
        /// model and logs exceptions instead of throwing them.
        /// </summary>
        public static void Strike(RoR2.CharacterBody body, bool right, float gain = 1f)
        {
            try {
                if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return;
                var playback = body.modelLocator.modelTransform.GetComponentInChildren<PresentationAudio>();
                if (playback) playback.PlayStrike(right, gain);
            } catch (System.Exception e) { Plugin.Log("Custom timpani strike unavailable: " + e.Message); }
        }
        void PlayStrike(bool right, float gain)
        {
            if (!Allowed()) return;
            // The mix is refreshed first, so the strike uses the current gain and pan.
            EnsureOutput(); if (output == null) return; ApplyMix();
            output.Strike(right, (byte)controller.Pitch(right), UnityEngine.Mathf.Clamp01(gain)); output.PumpLogs();
        }
        /// <summary>
        /// Accepts a cue and does nothing with it.
        /// </summary>
        public static void Cue(RoR2.CharacterBody body, string cue) { }

        void Release()
        {
            if (output == null) return;
            // The mix is silenced before the output is disposed.
            output.SetMix(0f, 0f, false, false, 0, false, 0, 0f);
            output.Dispose(); output.PumpLogs(); output = null;
        }
        /// <summary>
        /// Losing focus, pausing, quitting, disabling or destroying the component each release the
        /// output. Allowed then blocks recreation while paused or unfocused.
        /// </summary>
        void OnApplicationPause(bool paused) { appPaused = paused; if (paused) Release(); }
        void OnApplicationFocus(bool hasFocus) { focused = hasFocus; if (!hasFocus) Release(); }
        void OnApplicationQuit() { Release(); }
        void OnDisable() { Release(); }
        void OnDestroy() { Release(); }
    }
}
