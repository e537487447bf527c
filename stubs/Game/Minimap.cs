// Stand-in for the game's map: Minimap keeps the explored record (one bit per map pixel, the player's own
// and what others shared), the map mode, and the small map's place-name label. Only what this plug-in
// calls, written from its calls; members named StandIn* are the host's handles, not the game's.
using System.Collections;
using TMPro;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;

    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public MapMode m_mode = MapMode.Small;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public BiomeData m_biome;
    public TMP_Text m_biomeNameSmall;
    [System.NonSerialized] private float m_exploreTimer;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        if (m_biomeNameSmall == null) m_biomeNameSmall = gameObject.AddComponent<TextMeshProUGUI>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer >= m_exploreInterval)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
        UpdateBiome(player);
    }

    // A new biome writes its name on the small map's label.
    public void UpdateBiome(Player player)
    {
        if (player == null) return;
        BiomeData biome = player.GetCurrentBiomeData();
        if (biome == m_biome) return;
        m_biome = biome;
        if (m_mode != MapMode.Large && m_biomeNameSmall != null) m_biomeNameSmall.text = biome != null ? biome.m_name : "";
    }

    public void WorldToPixel(Vector3 p, out int x, out int y)
    {
        int half = m_textureSize / 2;
        x = Mathf.RoundToInt(p.x / m_pixelSize + half);
        y = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    public Vector3 PixelToWorld(int x, int y)
    {
        int half = m_textureSize / 2;
        return new Vector3((x - half) * m_pixelSize, 0f, (y - half) * m_pixelSize);
    }

    // Every pixel within radius of p; true when any was new.
    public bool Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool any = false;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r && Explore(x, y)) any = true;
        return any;
    }

    public bool Explore(int x, int y) => Set(m_explored, x, y);

    // A pixel another player's shared map has seen.
    public bool ExploreOthers(int x, int y) => Set(m_exploredOthers, x, y);

    public bool IsExplored(Vector3 p)
    {
        WorldToPixel(p, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int i = y * m_textureSize + x;
        return m_explored[i] || m_exploredOthers[i];
    }

    private bool Set(BitArray bits, int x, int y)
    {
        if (bits == null || x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int i = y * m_textureSize + x;
        if (bits[i]) return false;
        bits[i] = true;
        return true;
    }

    public void Reset()
    {
        m_explored.SetAll(false);
        m_exploredOthers.SetAll(false);
    }

    public void ResetSharedMapData() => m_exploredOthers.SetAll(false);

    public void ResetAndExplore(BitArray explored, BitArray exploredOthers)
    {
        Reset();
        int n = m_textureSize * m_textureSize;
        for (int i = 0; i < n; i++)
        {
            if (explored != null && i < explored.Length && explored[i]) m_explored[i] = true;
            if (exploredOthers != null && i < exploredOthers.Length && exploredOthers[i]) m_exploredOthers[i] = true;
        }
    }
}
