// Stand-in for Unity's engine (UnityEngine.SceneManagement, UnityEngine.Events): the active scene and its change event.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "Level" };
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        // The host's scene load: the level stays, the active scene changes and the event fires.
        internal static void Load(string name)
        {
            Scene from = active;
            active = new Scene { name = name };
            activeSceneChanged?.Invoke(from, active);
        }
    }
}
