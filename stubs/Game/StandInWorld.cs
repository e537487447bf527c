// Stand-in for the way the game opens a world: the prefabs its scene holds (the catalog ZNetScene copies),
// the item database (ObjectDB), the console, the raids (RandEventSystem), chat, HUD, map and windows, the session (ZNet, in one of its
// three modes) and, where there is a player, the local Player. Not a game type: the host's handle, used by
// the example and the tests alike.
using UnityEngine;

public static class StandInWorld
{
    public class Options
    {
        public ZNet.StandInMode Mode = ZNet.StandInMode.Host;
        public string WorldName = "StandInWorld";
        public string PlayerName = "Player";
        public long PlayerId;                // 0: taken from the player name
        public Vector3? PlayerAt;            // null: the origin, on the ground
    }

    // The prefabs sit under an inactive holder, so none of them wakes; copies made from them do.
    static GameObject s_holder;
    static GameObject s_game;

    // Opens a world as the game does: prefabs and the item database first (the scene's and the database's
    // Awake see them), then the session, then the player. Returns the local player (null on a dedicated server).
    public static Player Open(Options options)
    {
        Close();
        options = options ?? new Options();
        if (s_holder == null) BuildPrefabs();

        // Built inactive and filled, then woken: Awake finds the database's items as the game's scene holds them.
        s_game = new GameObject("_GameMain");
        s_game.SetActive(false);
        ObjectDB db = s_game.AddComponent<ObjectDB>();
        foreach (string item in new[] { "AtgeirIron", "Hoe", "PickaxeAntler", "AxeStone", "Club" })
            db.m_items.Add(s_holder.transform.Find(item).gameObject);
        s_game.AddComponent<Console>();
        s_game.AddComponent<RandEventSystem>();
        if (options.Mode != ZNet.StandInMode.Dedicated)
        {
            s_game.AddComponent<Chat>();
            s_game.AddComponent<MessageHud>();
            s_game.AddComponent<Hud>();
            s_game.AddComponent<InventoryGui>();
            s_game.AddComponent<Minimap>();
        }
        s_game.SetActive(true);

        ZNet.StandInOpen(new ZNet.StandInOptions
        {
            Mode = options.Mode, WorldName = options.WorldName, PlayerName = options.PlayerName, PlayerId = options.PlayerId
        });
        if (options.Mode == ZNet.StandInMode.Dedicated) return null;

        PlayerProfile profile = Game.instance.GetPlayerProfile();
        Vector3 at = options.PlayerAt ?? new Vector3(0f, Physics.GroundHeight, 0f);
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.StandInSetIdentity(profile.GetPlayerID(), profile.GetName());
        player.SetLocalPlayer();
        return player;
    }

    // Leaves the world: the session and its objects (the player among them), then the console, HUD and database.
    // The prefabs stay for the next world.
    public static void Close()
    {
        ZNet.StandInClose();
        if (Player.m_localPlayer != null) Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        if (s_game != null) Object.DestroyImmediate(s_game);
        s_game = null;
    }

    static void BuildPrefabs()
    {
        s_holder = new GameObject("_StandInPrefabs");
        s_holder.SetActive(false);
        ZNetScene.StandInPrefabs.Clear();

        Prefab("Player", typeof(ZNetView), typeof(Player));

        GameObject dvergr = Prefab("Dverger", typeof(ZNetView), typeof(Rigidbody), typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop), typeof(NpcTalk));
        Humanoid dwarf = dvergr.GetComponent<Humanoid>();
        dwarf.m_name = "Dvergr";
        dwarf.m_faction = Character.Faction.Dverger;
        dvergr.GetComponent<MonsterAI>().StandInStrikeDamage = 10f;
        new GameObject("Levels", typeof(LevelEffects)).transform.SetParent(dvergr.transform, false);

        Character monster = Prefab("Greydwarf", typeof(ZNetView), typeof(Rigidbody), typeof(Character), typeof(MonsterAI)).GetComponent<Character>();
        monster.m_name = "Greydwarf";
        monster.m_faction = Character.Faction.ForestMonsters;
        Character deer = Prefab("Deer", typeof(ZNetView), typeof(Rigidbody), typeof(Character), typeof(BaseAI)).GetComponent<Character>();
        deer.m_name = "Deer";
        deer.m_faction = Character.Faction.AnimalsVeg;

        Prefab("wood_door", typeof(ZNetView), typeof(Door), typeof(Piece), typeof(WearNTear));
        // Window shutters open and close as a door does.
        Prefab("wood_window", typeof(ZNetView), typeof(Door), typeof(Piece), typeof(WearNTear));
        GameObject key = Item("CryptKey", "Crypt key");
        Prefab("key_door", typeof(ZNetView), typeof(Door)).GetComponent<Door>().m_keyItem = key.GetComponent<ItemDrop>();
        Prefab("oneway_door", typeof(ZNetView), typeof(Door)).GetComponent<Door>().m_canNotBeClosed = true;

        // A crafting station and the dashed circle it draws round itself on the ground.
        GameObject segment = new GameObject("areamarker_segment", typeof(MeshRenderer));
        segment.transform.SetParent(s_holder.transform, false);
        GameObject bench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
        GameObject marker = new GameObject("AreaMarker", typeof(CircleProjector));
        marker.transform.SetParent(bench.transform, false);
        marker.SetActive(false);
        CircleProjector projector = marker.GetComponent<CircleProjector>();
        projector.m_prefab = segment;
        projector.m_mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        CraftingStation station = bench.GetComponent<CraftingStation>();
        station.m_areaMarker = marker;

        Prefab("sfx_shieldgenerator_hit", typeof(ZNetView), typeof(ZSFX));

        GameObject ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        ward.GetComponent<Piece>().m_icon = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));

        Prefab("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Container));
        Prefab("Pickable_Mushroom", typeof(ZNetView), typeof(Pickable));
        Prefab("wood_wall", typeof(ZNetView), typeof(Piece), typeof(WearNTear));

        // Tools: the hoe's swing at the ground leaves a dug spot; the others deal their kind of damage.
        GameObject dig = new GameObject("ground_dig");
        dig.transform.SetParent(s_holder.transform, false);
        Item("Hoe", "Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_spawnOnHitTerrain = dig;
        Item("PickaxeAntler", "Antler pickaxe").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pickaxe = 40f;
        Item("AxeStone", "Stone axe").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_chop = 40f;
        Item("Club", "Club").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_blunt = 40f;

        // The atgeir's model as the item carries it, a child "attach": a long thin box (the shaft, along y) with
        // its blade out to one side at the top.
        GameObject attach = new GameObject("attach", typeof(MeshFilter), typeof(MeshRenderer));
        attach.transform.SetParent(Item("AtgeirIron", "Iron atgeir").transform, false);
        var shaft = new Mesh { name = "AtgeirIron" };
        shaft.SetVertices(new[]
        {
            new Vector3(-0.02f, -0.4f, -0.02f), new Vector3(0.02f, -0.4f, -0.02f), new Vector3(-0.02f, -0.4f, 0.02f), new Vector3(0.02f, -0.4f, 0.02f),
            new Vector3(-0.02f, 1.8f, -0.02f), new Vector3(0.02f, 1.8f, -0.02f), new Vector3(-0.02f, 1.8f, 0.02f), new Vector3(0.02f, 1.8f, 0.02f),
            new Vector3(0.15f, 1.5f, 0f), new Vector3(0.15f, 1.7f, 0f),
        });
        attach.GetComponent<MeshFilter>().sharedMesh = shaft;
    }

    // A networked prefab, in the scene's catalog.
    static GameObject Prefab(string name, params System.Type[] components)
    {
        // Put under the holder before its components are added, so none of them wakes.
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        foreach (System.Type c in components) go.AddComponent(c);
        ZNetScene.StandInPrefabs.Add(go);
        return go;
    }

    // An item prefab, for the database.
    static GameObject Item(string name, string shownName)
    {
        var go = new GameObject(name, typeof(ItemDrop));
        go.transform.SetParent(s_holder.transform, false);
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = shownName;
        return go;
    }
}
