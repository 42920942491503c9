// Stand-in only: starts the stand-in game (its singletons, base content and world) and puts
// things in it. The world's layout is fixed, so tests know where things are.
using UnityEngine;

public static class GameWorld
{
    public static Vector3 PlayerStart = new Vector3(0, 32, 0);
    // 4 m of water inside 10 m of it.
    public static Vector3 LakeCenter = new Vector3(40, 30, 0);
    public static Vector3 BlackForest = new Vector3(-1500, 32, 0);
    public static Vector3 DeepNorth = new Vector3(0, 32, 6000);

    public static bool m_started;

    // Once per process; a second call does nothing.
    public static void Start()
    {
        if (m_started) return;
        m_started = true;
        Singleton<ZNet>();
        Singleton<ZNetScene>();
        Singleton<ObjectDB>();
        Singleton<Game>();
        Singleton<Hud>();
        Singleton<MessageHud>();
        Singleton<Console>();
        Singleton<Minimap>();
        Singleton<InventoryGui>();
        Singleton<TextInput>();
        BaseContent.Create();
    }

    private static void Singleton<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    public static Player SpawnLocalPlayer(Vector3 at)
    {
        Player player = Spawn("Player", at).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetPlayerID(1001, "Tester");
        // The game's camera looks where the local player looks, from his eyes.
        GameObject eyes = new GameObject("Main Camera");
        eyes.transform.SetParent(player.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eyes.AddComponent<Camera>();
        return player;
    }

    public static GameObject Spawn(string prefabName, Vector3 at, Quaternion rot = default)
    {
        if (rot.Equals(default(Quaternion))) rot = Quaternion.identity;
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), at, rot);
    }
}
