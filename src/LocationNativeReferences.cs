/*
 * Appends to refs the object references held by components of a few exact built-in types, and
 * returns whether the type was handled, so the caller can deal with other types another way.
 * Matching uses the exact runtime type, so subclasses of these types return false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InstaPort;

/// <summary>
/// Object references held by known native components. Returns false for
/// component types it does not handle.
/// </summary>
internal static class LocationNativeReferences
{
    internal static bool Collect(Component component, List<Object> refs)
    {
        System.Type type = component.GetType();
        // These types count as handled but add nothing.
        if (type == typeof(Transform) || type == typeof(MeshFilter) ||
            type == typeof(BoxCollider) || type == typeof(SphereCollider) ||
            type == typeof(CapsuleCollider) || type == typeof(MeshCollider) ||
            type == typeof(Light) || type == typeof(AudioSource) ||
            type == typeof(ParticleSystemForceField)) return true;

        if (type == typeof(MeshRenderer) || type == typeof(ParticleSystemRenderer))
        {
            var renderer = (Renderer)component;
            // Unset slots are added as null, so refs can contain null entries.
            refs.Add(renderer.probeAnchor);
            refs.Add(renderer.lightProbeProxyVolumeOverride);
            return true;
        }
        if (type == typeof(LODGroup))
        {
            var lods = ((LODGroup)component).GetLODs();
            // Adds every renderer of every LOD level; a renderer that appears in several levels is
            // added once per level.
            for (int i = 0; i < lods.Length; ++i)
                foreach (var renderer in lods[i].renderers) refs.Add(renderer);
            return true;
        }
        // Any remaining type other than ParticleSystem is unhandled.
        if (type != typeof(ParticleSystem)) return false;

        var particle = (ParticleSystem)component;
        // Each particle module that can point at another object adds its references: simulation
        // space, shape sources, collision planes, trigger colliders, sub-emitters, the light
        // template and external force influences.
        refs.Add(particle.main.customSimulationSpace);
        var shape = particle.shape;
        refs.Add(shape.meshRenderer); refs.Add(shape.skinnedMeshRenderer); refs.Add(shape.spriteRenderer);
        var collision = particle.collision;
        for (int i = 0; i < collision.planeCount; ++i) refs.Add(collision.GetPlane(i));
        var trigger = particle.trigger;
        for (int i = 0; i < trigger.colliderCount; ++i) refs.Add(trigger.GetCollider(i));
        var sub = particle.subEmitters;
        for (int i = 0; i < sub.subEmittersCount; ++i) refs.Add(sub.GetSubEmitterSystem(i));
        refs.Add(particle.lights.light);
        var forces = particle.externalForces;
        for (int i = 0; i < forces.influenceCount; ++i) refs.Add(forces.GetInfluence(i));
        return true;
    }
}
