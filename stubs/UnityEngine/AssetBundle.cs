// Stand-in for Unity's AssetBundle. A real bundle is a binary build artefact; the stand-in reads
// its own small text form instead and returns null (as Unity does for a bad bundle) for anything
// else. The form, UTF-8, one entry a line, tokens split on blanks, '#' lines and blank lines
// skipped:
//
//   STANDIN-BUNDLE                               first line, always
//   texture <path> <w> <h> [r g b a]              a Texture2D filled with one colour (default grey)
//   clip <name> <seconds>                         an AnimationClip
//   mesh <name>                                   a Mesh that the lines below fill:
//     v <x> <y> <z> [bone]                          a vertex, optionally following bone index <bone>
//     tri <a> <b> <c>                               a triangle
//   gameobject <path>                             a GameObject asset; the lines below build it:
//     node <path> [x y z]                           a child transform ('/' nests; parents first)
//     skin <node> <mesh> [bones=<node>,...] [root=<node>]   a SkinnedMeshRenderer; its bind poses
//                                                   are taken from where the bones stand
//     meshfilter <node> <mesh>                      a MeshFilter and a MeshRenderer
//     animator <node> [human] [clips=<clip>,...]    an Animator (an avatar, and a controller
//                                                   holding those clips)
//
// <node> is a path below the object's root, or "." for the root itself. A <path> names an asset
// as Unity lists it ("assets/guards/guard_v2.fbx"); the asset's name is the file name without its
// extension. LoadAsset takes either the path or that name, ignoring case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        public const string StandInHeader = "STANDIN-BUNDLE";

        private sealed class Entry
        {
            public string Path, Name, Kind;
            public List<string[]> Lines = new List<string[]>();
            public Object Loaded;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<string, Entry> _meshes = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            string text;
            try
            {
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    text = new UTF8Encoding(false, true).GetString(ms.ToArray());
                }
            }
            catch (DecoderFallbackException) { return null; }
            return Parse(text);
        }

        private static AssetBundle Parse(string text)
        {
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0].Trim().TrimStart('\uFEFF') != StandInHeader) return null;
            var bundle = new AssetBundle();
            Entry current = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (t[0])
                {
                    case "texture": case "clip": case "mesh": case "gameobject":
                        if (t.Length < 2) return null;
                        current = new Entry { Kind = t[0], Path = t[1], Name = t[0] == "mesh" || t[0] == "clip" ? t[1] : NameOf(t[1]) };
                        current.Lines.Add(t);
                        if (t[0] == "mesh") bundle._meshes[t[1]] = current; else bundle._entries.Add(current);
                        break;
                    default:
                        if (current == null) return null;
                        current.Lines.Add(t);
                        break;
                }
            }
            return bundle;
        }

        private static string NameOf(string path)
        {
            string file = path.Substring(path.LastIndexOf('/') + 1);
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        public string[] GetAllAssetNames() =>
            _entries.Where(e => e.Kind != "clip").Select(e => e.Path.ToLowerInvariant()).ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            foreach (Entry e in _entries)
            {
                if (!string.Equals(e.Path, name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (Load(e) is T found) return found;
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Entry e in _entries) if (Load(e) is T found) result.Add(found);
            return result.ToArray();
        }

        private Object Load(Entry e)
        {
            if (e.Loaded != null) return e.Loaded;
            string[] head = e.Lines[0];
            switch (e.Kind)
            {
                case "texture":
                {
                    var tex = new Texture2D(Int(head, 2, 1), Int(head, 3, 1), TextureFormat.RGBA32, true) { name = e.Name };
                    var c = new Color32((byte)Int(head, 4, 128), (byte)Int(head, 5, 128), (byte)Int(head, 6, 128), (byte)Int(head, 7, 255));
                    tex.SetPixels32(Enumerable.Repeat(c, tex.width * tex.height).ToArray());
                    tex.Apply();
                    e.Loaded = tex;
                    break;
                }
                case "clip":
                    e.Loaded = new AnimationClip { name = e.Name, length = Float(head, 2, 0f) };
                    break;
                case "mesh":
                {
                    var verts = new List<Vector3>(); var bones = new List<int>(); var tris = new List<int>();
                    foreach (string[] t in e.Lines.Skip(1))
                    {
                        if (t[0] == "v") { verts.Add(new Vector3(Float(t, 1, 0f), Float(t, 2, 0f), Float(t, 3, 0f))); bones.Add(Int(t, 4, -1)); }
                        else if (t[0] == "tri") { tris.Add(Int(t, 1, 0)); tris.Add(Int(t, 2, 0)); tris.Add(Int(t, 3, 0)); }
                    }
                    var mesh = new Mesh { name = e.Name };
                    mesh.SetVertices(verts.ToArray());
                    mesh.SetTriangles(tris.ToArray(), 0);
                    if (bones.Any(b => b >= 0)) mesh.BoneOfVertex = bones.ToArray();
                    e.Loaded = mesh;
                    break;
                }
                case "gameobject":
                    e.Loaded = Build(e);
                    break;
            }
            return e.Loaded;
        }

        private GameObject Build(Entry e)
        {
            var root = new GameObject(e.Name);
            var nodes = new Dictionary<string, Transform>(StringComparer.Ordinal) { ["."] = root.transform };
            Transform Node(string path) =>
                nodes.TryGetValue(path, out Transform t) ? t : throw new FormatException("bundle: no node '" + path + "' under " + e.Name);
            string Opt(string[] t, string key) =>
                t.Skip(1).Where(s => s.StartsWith(key + "=", StringComparison.Ordinal)).Select(s => s.Substring(key.Length + 1)).FirstOrDefault();

            foreach (string[] t in e.Lines.Skip(1))
            {
                switch (t[0])
                {
                    case "node":
                    {
                        int slash = t[1].LastIndexOf('/');
                        Transform parent = slash < 0 ? root.transform : Node(t[1].Substring(0, slash));
                        var go = new GameObject(t[1].Substring(slash + 1));
                        go.transform.SetParent(parent, false);
                        go.transform.localPosition = new Vector3(Float(t, 2, 0f), Float(t, 3, 0f), Float(t, 4, 0f));
                        nodes[t[1]] = go.transform;
                        break;
                    }
                    case "skin":
                    {
                        var smr = Node(t[1]).gameObject.AddComponent<SkinnedMeshRenderer>();
                        Mesh mesh = MeshNamed(t[2]);
                        string bones = Opt(t, "bones"), rootBone = Opt(t, "root");
                        Transform[] bs = bones == null ? new Transform[0] : bones.Split(',').Select(Node).ToArray();
                        smr.bones = bs;
                        if (rootBone != null) smr.rootBone = Node(rootBone);
                        if (mesh != null && bs.Length > 0)
                            mesh.bindposes = bs.Select(b => b.worldToLocalMatrix * smr.transform.localToWorldMatrix).ToArray();
                        smr.sharedMesh = mesh;
                        break;
                    }
                    case "meshfilter":
                    {
                        GameObject go = Node(t[1]).gameObject;
                        go.AddComponent<MeshFilter>().sharedMesh = MeshNamed(t[2]);
                        go.AddComponent<MeshRenderer>();
                        break;
                    }
                    case "animator":
                    {
                        var anim = Node(t[1]).gameObject.AddComponent<Animator>();
                        anim.avatar = new Avatar { name = e.Name + "Avatar", isHuman = t.Contains("human") };
                        string clips = Opt(t, "clips");
                        if (clips != null)
                            anim.runtimeAnimatorController = new RuntimeAnimatorController
                            {
                                name = e.Name,
                                animationClips = clips.Split(',').Select(c => LoadAsset<AnimationClip>(c)).Where(c => c != null).ToArray(),
                            };
                        break;
                    }
                    default:
                        throw new FormatException("bundle: unknown line '" + string.Join(" ", t) + "' in " + e.Name);
                }
            }
            return root;
        }

        private Mesh MeshNamed(string name) =>
            _meshes.TryGetValue(name, out Entry m) ? (Mesh)Load(m) : throw new FormatException("bundle: no mesh '" + name + "'");

        private static int Int(string[] t, int i, int fallback) =>
            i < t.Length && int.TryParse(t[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        private static float Float(string[] t, int i, float fallback) =>
            i < t.Length && float.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
    }
}
