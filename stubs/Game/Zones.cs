// Stand-in for the game's zones and terrain (ZoneSystem, WorldGenerator): 64 m square zones over flat ground
// at Physics.GroundHeight (or a height function a test sets); only what this plug-in calls.
using System;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    // Zone (0,0) spans -32..32 m on x and z.
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    // A zone is loaded while it lies in a player's active area (see ZNetScene.StandInActivePoints).
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => ZNetScene.instance != null && ZNetScene.instance.StandInInActiveArea(zone, false);

    public float GetGroundHeight(Vector3 p) => Height(p);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Height(p);
        return true;
    }

    // The ground is the only floor in the stand-in world.
    public bool FindFloor(Vector3 p, out float height)
    {
        height = Height(p);
        return true;
    }

    static float Height(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : Physics.GroundHeight;
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    // When set, the terrain height at (x, z); otherwise the flat Physics.GroundHeight.
    public static Func<float, float, float> StandInHeight;

    public WorldGenerator() { instance = this; }

    public float GetHeight(float wx, float wz) => StandInHeight != null ? StandInHeight(wx, wz) : Physics.GroundHeight;
}
