/*
 * Draws a short-lived, expanding arc of three ribbon bands that plays once from the aim origin.
 * Emit builds the object at the aim ray, creates a per-instance material and mesh, and fills the
 * triangle list once. Update advances the age, and Draw rewrites the vertices and fades the tint
 * until the duration elapses or the body is gone. OnDestroy frees the material and mesh that Emit
 * created.
 */
using RoR2;
using UnityEngine;

namespace Timpanist
{
    // Disposable non-networked sonic wave ribbon.
    public sealed class PressureVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared source material; while unset, CreateMaterial returns null and Emit does nothing.
        /// </summary>
        internal static Material Template;
        private Mesh mesh; private Material material; private float age, duration, radius, strength; private Tuning mode; private bool strike; private CharacterBody body;
        /// <summary>
        /// Each band has Segments + 1 = 65 vertex pairs.
        /// </summary>
        private const int Segments = 64;
        private Vector3[] vertices; private int[] triangles;
        public static Color ColorFor(Tuning t) => t == Tuning.Mid ? new Color(1f, .58f, .07f) : t == Tuning.Low ? new Color(.12f, 1f, .68f) : new Color(.28f, .65f, 1f);
        // Emissive copy of the template material tinted with the requested color.
        public static Material CreateMaterial(Color color) { if (!Template) { return null; } var m = Graybox.Material(Template, color); Tint(m, color, 2f); return m; }
        /// <summary>
        /// Each property is set only when the shader has it.
        /// </summary>
        private static void Tint(Material m, Color color, float brightness)
        {
            if (m.HasProperty("_Color")) { m.SetColor("_Color", color); }
            if (m.HasProperty("_EmColor")) { m.SetColor("_EmColor", color); }
            if (m.HasProperty("_EmPower")) { m.SetFloat("_EmPower", brightness); }
        }

        public static void Emit(CharacterBody body, Tuning mode, float size, bool primary = false, float strength = 1f)
        {
            if (!body || Application.isBatchMode || !Template) { return; }
            GameObject go = null;
            try
            {
                go = new GameObject(primary ? "TimpanistSonicStrike" : "TimpanistSonicField");
                var v = go.AddComponent<PressureVisual>(); v.body = body; v.mode = mode; v.radius = size; v.strike = primary; v.strength = strength;
                // A strike lasts 0.4 s and a field 0.5 s.
                v.duration = primary ? .4f : .5f;
                var ray = Combat.Aim(body);
                go.transform.position = ray.origin; go.transform.rotation = RoR2.Util.QuaternionSafeLookRotation(ray.direction);
                v.material = CreateMaterial(ColorFor(mode));
                // 3 bands × 65 pairs × 2 = 390 vertices; 3 × 64 quads × 12 indices = 2304 triangle
                // indices.
                v.mesh = new Mesh { name = "TimpanistWaveRibbon" }; v.vertices = new Vector3[3 * (Segments + 1) * 2]; v.triangles = new int[3 * Segments * 2 * 6]; var triIndex = 0;
                for (var band = 0; band < 3; band++) { for (var s = 0; s < Segments; s++) {
                    // Vertices a and a + 1 are the inner and outer edge at step s, and a + 2 and a
                    // + 3 those at s + 1; each quad is listed in both windings, so the ribbon
                    // shows from either side.
                    var a = band * (Segments + 1) * 2 + s * 2; foreach (var index in new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3, a + 1, a + 2, a, a + 3, a + 2, a + 1 }) { v.triangles[triIndex++] = index; }
                } }
                go.AddComponent<MeshFilter>().sharedMesh = v.mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = v.material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                // Fills the vertices before the first render.
                v.Draw(0f);
            }
            catch (System.Exception e) { if (go) { Destroy(go); } Plugin.Log("Optional sonic effect unavailable: " + e.Message); }
        }
        private void Update()
        {
            age += Time.deltaTime; var q = age / duration;
            // The effect also ends at once if its body is destroyed.
            if (q >= 1f || !body) { Destroy(gameObject); return; }
            Draw(q);
        }
        private void Draw(float q)
        {
            // Fade falls linearly with age but never below 0.12.
            var thickness = strike ? .38f : .16f; var color = ColorFor(mode); var fade = Mathf.Max(.12f, 1f - q);
            Tint(material, color * fade, 2.5f * fade * strength);
            for (var band = 0; band < 3; band++)
            {
                // Each band starts 0.1 later, so band 2 reaches only 0.8 of the way to the full
                // radius before the effect is destroyed.
                var f = Mathf.Clamp01(q - band * .1f);
                var rr = Mathf.Lerp(.28f, radius, f);
                for (var s = 0; s <= Segments; s++)
                {
                    // The arc spans from minus to plus the strike or roll angle in 64 equal steps.
                    var a = Mathf.Lerp(-(strike?CavalryRules.StrikeAngle:CavalryRules.RollAngle), strike?CavalryRules.StrikeAngle:CavalryRules.RollAngle, s / (float)Segments) * Mathf.Deg2Rad;
                    var dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    // Band 0 sits below, band 1 at centre and band 2 above, spreading from 0.3 to
                    // 0.9 apart as f grows.
                    var center = dir * rr + Vector3.up * ((band - 1) * (.3f + f * .6f));
                    // The pair straddles the arc along dir, giving a radial width of twice the
                    // thickness.
                    var i = (band * (Segments + 1) + s) * 2; vertices[i] = center - dir * thickness; vertices[i + 1] = center + dir * thickness;
                }
            }
            // The triangles are assigned after the vertices, so the mesh gets both index list and
            // positions before normals and bounds are recomputed.
            mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        }
        private void OnDestroy() { if (material) { Destroy(material); } if (mesh) { Destroy(mesh); } }
    }
}
