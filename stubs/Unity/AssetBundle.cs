// Stand-in for Unity's asset bundles (UnityEngine.AssetBundle): reads the placeholder text format of src/vendingecho,
// one asset a line: "shader NAME", "clip NAME", "prefab NAME" followed by its "node PATH [renderer]" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<Object> assets = new();
        static GameObject prefabs;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            if (prefabs == null) { prefabs = new GameObject("AssetBundlePrefabs"); prefabs.SetActive(false); }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject prefab = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 2) return null;
                switch (w[0])
                {
                    case "shader": bundle.assets.Add(new Shader { name = w[1] }); break;
                    case "clip": bundle.assets.Add(AudioClip.Create(w[1], 4410, 1, 44100, false)); break;
                    case "prefab":
                        prefab = new GameObject(w[1]);
                        prefab.transform.SetParent(prefabs.transform, false);
                        bundle.assets.Add(prefab);
                        break;
                    case "node":
                        if (prefab == null) return null;
                        Transform parent = prefab.transform;
                        string[] path2 = w[1].Split('/');
                        foreach (var part in path2.Take(path2.Length - 1)) parent = parent.Find(part) ?? parent;
                        var node = new GameObject(path2[^1]);
                        node.transform.SetParent(parent, false);
                        if (w.Length > 2 && w[2] == "renderer")
                            node.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader { name = "Universal Render Pipeline/Lit" });
                        break;
                    default: return null;
                }
            }
            return bundle;
        }

        /// <summary>
        /// Names must match exactly here. Unity's LoadAsset ignores case and also accepts the
        /// asset's path.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
        /// <summary>
        /// This returns plain asset names, whereas Unity returns lowercase asset paths.
        /// </summary>
        public string[] GetAllAssetNames() => assets.Select(a => a.name).ToArray();
    }
}
