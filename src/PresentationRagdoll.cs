/*
 * Replaces a dying body's rendered model with a physics copy. It disables the live
 * PresentationMotion and clones its object, then disables and destroys each behaviour and audio
 * source on the clone. Box-collider rigidbodies are added to named bones and jointed to their
 * nearest rigid ancestor, and all start kinematic. Only after the joints and collision exclusions
 * are set are they released together with the body's velocity; the live model is then hidden and
 * the clone is destroyed 10 s later. On an exception the partial clone is destroyed and the error
 * is logged.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Timpanist
{
    // Death release handoff only: a purely visual physics copy of the rendered model.
    public static class PresentationRagdoll
    {
        public static void Release(CharacterBody body)
        {
            // Does nothing without a rendered model or in batch mode.
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform || Application.isBatchMode) { return; }
            var live = body.modelLocator.modelTransform.GetComponentInChildren<PresentationMotion>();
            // A second call finds the motion already disabled and returns.
            if (!live || !live.enabled) { return; }
            // Disabled before cloning, so the clone's copy is not posing the rig while its physics
            // is built.
            live.enabled = false;
            GameObject corpse = null;
            try
            {
                corpse = UnityEngine.Object.Instantiate(live.gameObject, live.transform.position, live.transform.rotation);
                corpse.name = "TimpanistPhysicsCorpse";
                // Strip every behaviour and sound from the copy so only its visuals remain.
                foreach (var behaviour in corpse.GetComponentsInChildren<MonoBehaviour>()) { behaviour.enabled = false; UnityEngine.Object.Destroy(behaviour); }
                foreach (var sound in corpse.GetComponentsInChildren<AudioSource>()) { sound.Stop(); UnityEngine.Object.Destroy(sound); }
                // Line and trail renderers are hidden on the copy; all other renderers stay visible.
                foreach (var r in corpse.GetComponentsInChildren<Renderer>())
                {
                    r.enabled = !(r is LineRenderer || r is TrailRenderer);
                }
                // Pins the highest detail level on the copy.
                foreach (var lod in corpse.GetComponentsInChildren<LODGroup>()) { lod.ForceLOD(0); }
                var nodes = new Dictionary<string, Transform>(); foreach (var t in corpse.GetComponentsInChildren<Transform>()) { nodes[t.name] = t; }
                var rigid = new Dictionary<string, Rigidbody>();
                var colliders = new List<Collider>();
                // Bones missing from the copy are skipped; box centre and size are in the bone's
                // local space.
                Action<string,float,Vector3,Vector3> bodyPart = (name, mass, center, size) =>
                {
                    if (!nodes.TryGetValue(name, out Transform t)) { return; }
                    t.gameObject.layer = LayerIndex.ragdoll.intVal;
                    // Continuous dynamic detection and the angular cap of 12 limit tunnelling and
                    // spinning of light limb parts.
                    var r = t.gameObject.AddComponent<Rigidbody>(); r.mass = mass; r.isKinematic = true; r.interpolation = RigidbodyInterpolation.Interpolate; r.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; r.maxAngularVelocity = 12f; r.drag = .25f; r.angularDrag = .7f;
                    var c = t.gameObject.AddComponent<BoxCollider>(); c.center = center; c.size = size;
                    // Kinematic until all joints are set up; released together below.
                    rigid[name] = r; colliders.Add(c);
                };
                bodyPart("HorsePelvis", 28, Vector3.zero, new Vector3(.55f, .55f, .65f));
                bodyPart("HorseChest", 30, Vector3.zero, new Vector3(.55f, .65f, .65f));
                bodyPart("HorseNeck", 8, new Vector3(0, .2f, .14f), new Vector3(.25f, .45f, .35f));
                bodyPart("HorseHead", 6, new Vector3(0, -.04f, .15f), new Vector3(.27f, .3f, .5f));
                bodyPart("Saddle", 4, Vector3.zero, new Vector3(.45f, .12f, .55f));
                bodyPart("RiderPelvis", 7, Vector3.zero, new Vector3(.3f, .2f, .3f));
                bodyPart("RiderChest", 12, new Vector3(0, .12f, 0), new Vector3(.45f, .4f, .33f));
                bodyPart("Helmet", 4, Vector3.zero, new Vector3(.22f, .28f, .25f));
                foreach (var side in new[] { "L", "R" })
                {
                    bodyPart("Shoulder" + side, 2, new Vector3(side == "L" ? -.06f : .06f, -.1f, 0), new Vector3(.14f, .26f, .16f));
                    bodyPart("Elbow" + side, 1.5f, new Vector3(side == "L" ? -.07f : .07f, -.07f, 0), new Vector3(.18f, .2f, .14f));
                    bodyPart("Thigh" + side, 3, new Vector3(side == "L" ? -.1f : .1f, -.2f, .1f), new Vector3(.18f, .4f, .22f));
                    foreach (var part in new[] { "Front", "Rear" }) { bodyPart("Leg" + side + part, 4, new Vector3(0, -.23f, 0), new Vector3(.14f, .45f, .16f)); bodyPart("Knee" + side + part, 2, new Vector3(0, -.22f, 0), new Vector3(.12f, .42f, .14f)); }
                }
                // Each part is jointed to its nearest physical ancestor with angular limits; the saddle is fixed to the horse pelvis.
                foreach (var jointed in rigid)
                {
                    string parent = null;
                    // The chest and saddle are attached to the horse pelvis whatever their place
                    // in the hierarchy.
                    if (jointed.Key == "HorseChest" || jointed.Key == "Saddle") { parent = "HorsePelvis"; }
                    else { for (var p = jointed.Value.transform.parent; p && p != corpse.transform; p = p.parent) { if (rigid.ContainsKey(p.name)) { parent = p.name; break; } } }
                    // Parts with no rigid ancestor, such as the pelvis, stay unjointed and act as
                    // roots.
                    if (parent == null) { continue; }
                    if (jointed.Key == "Saddle")
                    {
                        // The saddle moves rigidly with the pelvis.
                        var saddleJoint = jointed.Value.gameObject.AddComponent<FixedJoint>(); saddleJoint.connectedBody = rigid[parent]; saddleJoint.enableCollision = false;
                    }
                    else
                    {
                        var driven = jointed.Value.gameObject.AddComponent<CharacterJoint>(); driven.connectedBody = rigid[parent]; driven.enableCollision = false;
                        // Twist is limited to ±25° and swing to 45° and 30° on the two axes.
                        driven.lowTwistLimit = new SoftJointLimit { limit = -25f }; driven.highTwistLimit = new SoftJointLimit { limit = 25f };
                        driven.swing1Limit = new SoftJointLimit { limit = 45f }; driven.swing2Limit = new SoftJointLimit { limit = 30f };
                        // Projection snaps parts back when the solver lets a joint drift past its
                        // limits.
                        driven.enableProjection = true;
                    }
                }
                // Ragdoll parts ignore each other and the dead body's own colliders.
                var ownColliders = body.GetComponentsInChildren<Collider>();
                // Each pair is excluded once (j < i), so n parts make n(n − 1)/2 calls, plus one
                // per part for each of the body's colliders.
                for (var i = 0; i < colliders.Count; i++) { for (var j = 0; j < i; j++) { Physics.IgnoreCollision(colliders[i], colliders[j]); } foreach (var own in ownColliders) { if (own) { Physics.IgnoreCollision(colliders[i], own); } } }
                var carry = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
                // The carried velocity is clamped to 30; every part also spins at 1.5 rad/s about
                // the body's forward axis.
                foreach (var r in rigid.Values) { r.isKinematic = false; r.velocity = Vector3.ClampMagnitude(carry, 30f); r.angularVelocity = body.transform.forward * 1.5f; }
                // The live model is deactivated rather than destroyed.
                live.gameObject.SetActive(false); UnityEngine.Object.Destroy(corpse, 10f);
            }
            catch (Exception e) { if (corpse) { UnityEngine.Object.Destroy(corpse); } Plugin.Log("Ragdoll setup failed: " + e.Message); }
        }
    }
}
