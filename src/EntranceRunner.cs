using UnityEngine;

namespace SymeNix;

/// <summary>Runs the entrance seeding coroutines, on its own kept object.</summary>
public class EntranceRunner : MonoBehaviour
{
    public static EntranceRunner Instance;

    public static void Create()
    {
        var go = new GameObject("VGR_Entrances");
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<EntranceRunner>();
    }
}
