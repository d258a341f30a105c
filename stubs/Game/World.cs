// Stand-in for the game's world classes: singletons, the map and its biomes, campfires and the main camera.
using UnityEngine;

public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
{
    public static T Instance { get; set; }
}

public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T Instance { get; private set; }
    protected void Awake() { Instance = (T)this; }
}

public class Biome
{
    public enum BiomeType { Shore, Tropics, Alpine, Mesa, Volcano, Peak }
}

public class MapHandler : Singleton<MapHandler>
{
    public Biome.BiomeType currentBiome;
    public Biome.BiomeType GetCurrentBiome() => currentBiome;
}

public enum Segment { Beach, Tropics, Alpine, Caldera, Kiln, Peak }

public class Campfire : MonoBehaviour
{
    public bool forceLit;
    public Segment advanceToSegment;
}

// Keeps the game camera at the local character's head, looking where it looks.
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    Camera cam;

    void Awake() { instance = this; cam = GetComponent<Camera>(); }

    void LateUpdate()
    {
        Character me = Character.localCharacter;
        if (me == null || cam == null) return;
        cam.transform.SetPositionAndRotation(me.Head, Quaternion.LookRotation(me.data.lookDirection));
    }
}
