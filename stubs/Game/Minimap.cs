// Stand-in for the game's map: Minimap keeps the explored record (one bit per map pixel, the player's own
// and what others shared), the map mode, the small map's place-name label, and the two maps' images: the
// map texture (m_textureSize pixels square, m_pixelSize metres each, centred on the world's origin) seen
// through a window (uvRect) onto it, the small map's following the player. Only what this plug-in calls,
// written from its calls; members named StandIn* are the host's handles, not the game's.
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;

    public int m_textureSize = 256;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public MapMode m_mode = MapMode.Small;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public BiomeData m_biome;
    public TMP_Text m_biomeNameSmall;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    // Starts due, so the ground the player stands on is explored on the map's first frame.
    [System.NonSerialized] private float m_exploreTimer = float.MaxValue;

    // How much of the map's width the small map's window shows; the large map shows all of it.
    public float StandInSmallSpan = 0.125f;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        Texture2D map = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        map.name = "_MapTexture";
        m_smallRoot = MapRoot("small", 256f, out m_mapImageSmall, map);
        m_largeRoot = MapRoot("large", 1024f, out m_mapImageLarge, map);
        if (m_biomeNameSmall == null)
        {
            // The label is a UI object of its own, on the small map's panel, with a RectTransform:
            // a line as wide as the map, over its top edge.
            var label = new GameObject("small_biome", typeof(RectTransform));
            var rect = (RectTransform)label.transform;
            rect.SetParent(m_smallRoot.transform, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(0f, 30f);
            m_biomeNameSmall = label.AddComponent<TextMeshProUGUI>();
            m_biomeNameSmall.fontSize = 20f;
        }
        SetMapMode(m_mode);
    }

    // A map's panel (a square of `size` pixels) and the image stretched over it.
    private GameObject MapRoot(string name, float size, out RawImage image, Texture2D map)
    {
        var root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(transform, false);
        ((RectTransform)root.transform).sizeDelta = new Vector2(size, size);
        var go = new GameObject("map", typeof(RectTransform), typeof(RawImage));
        var rect = (RectTransform)go.transform;
        rect.SetParent(root.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        image = go.GetComponent<RawImage>();
        image.texture = map;
        return root;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot != null) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        CenterSmallMap(player.transform.position);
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

    // The small map's window, centred on the player.
    private void CenterSmallMap(Vector3 p)
    {
        float half = m_textureSize / 2;
        float u = (p.x / m_pixelSize + half + 0.5f) / m_textureSize;
        float v = (p.z / m_pixelSize + half + 0.5f) / m_textureSize;
        m_mapImageSmall.uvRect = new Rect(u - StandInSmallSpan * 0.5f, v - StandInSmallSpan * 0.5f, StandInSmallSpan, StandInSmallSpan);
    }

    public void WorldToPixel(Vector3 p, out int x, out int y)
    {
        int half = m_textureSize / 2;
        x = Mathf.RoundToInt(p.x / m_pixelSize + half);
        y = Mathf.RoundToInt(p.z / m_pixelSize + half);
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
