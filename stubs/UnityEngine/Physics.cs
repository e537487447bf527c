// Stand-in for Unity's physics and camera (Physics, RaycastHit, Rigidbody, Collider, LODGroup, LayerMask,
// QueryTriggerInteraction, Camera): only the members this plug-in calls. The stand-in world's only collider is
// flat ground on the "terrain" layer at the height Physics.GroundHeight; nothing moves by itself.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        // The host's choice: the height of the stand-in world's flat ground.
        public static float GroundHeight = 0f;

        // Hits the ground when the mask takes in the "terrain" layer and the ray, pointing down from above it,
        // reaches it within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            if ((layerMask & (1 << LayerMask.TerrainLayer)) == 0) return false;
            float length = (float)Math.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
            if (length < 1e-6f) return false;
            Vector3 d = new Vector3(direction.x / length, direction.y / length, direction.z / length);
            float above = origin.y - GroundHeight;
            if (d.y >= 0f || above < 0f) return false;
            float distance = above / -d.y;
            if (distance > maxDistance) return false;
            hitInfo.point = new Vector3(origin.x + d.x * distance, GroundHeight, origin.z + d.z * distance);
            return true;
        }

        // Transforms and bodies are one and the same here.
        public static void SyncTransforms() { }
    }

    public struct LayerMask
    {
        // The layer names the stand-in world knows; any other name has no layer (-1).
        static readonly string[] s_Names = new string[32];
        internal const int TerrainLayer = 11;

        static LayerMask()
        {
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
            s_Names[8] = "piece"; s_Names[9] = "static_solid"; s_Names[10] = "Default_small"; s_Names[TerrainLayer] = "terrain";
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames != null)
                foreach (string n in layerNames) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public class Rigidbody : Component
    {
        Vector3 m_Velocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get => m_Velocity; set => m_Velocity = value; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object (the stand-in has no tags).
        public static Camera main
        {
            get
            {
                lock (s_Lock)
                    foreach (Object o in s_Live.Values)
                        if (o is Camera c && c.isActiveAndEnabled && !c.m_Destroyed) return c;
                return null;
            }
        }
    }
}
