// Stand-in for the game's building placement (Assembly-CSharp): places a buildable item's prefab as a world object with an id.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BuildManager : MonoBehaviour
{
    public static BuildManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Every machine: places the item's prefab at position turned yRotation degrees, under
    /// objectId in the world table and among the builds; a storage part joins the chest table under
    /// the same id. buildOwner is the client who built it (-1 for none).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject BuildItem(int buildOwner, int itemID, int objectId, Vector3 position, int yRotation)
    {
        InventoryItem item = null;
        if (ItemManager.Instance == null || !ItemManager.Instance.allItems.TryGetValue(itemID, out item) || item == null || item.prefab == null)
        {
            Debug.LogWarning("Cannot build item " + itemID);
            return null;
        }
        if (ResourceManager.Instance != null && ResourceManager.Instance.list.ContainsKey(objectId))
        {
            return ResourceManager.Instance.list[objectId];
        }
        GameObject built = Instantiate(item.prefab, position, Quaternion.Euler(0f, yRotation, 0f));
        built.name = item.name;
        built.SetActive(true);
        Hitable hitable = built.GetComponent<Hitable>();
        if (hitable == null)
        {
            hitable = built.AddComponent<Hitable>();
            hitable.maxHp = hitable.hp = 200;
        }
        hitable.entityName = item.name;
        foreach (SharedObject part in built.GetComponentsInChildren<SharedObject>(true))
        {
            part.SetId(objectId);
        }
        if (ResourceManager.Instance != null)
        {
            ResourceManager.Instance.AddBuild(objectId, built);
        }
        Chest chest = built.GetComponentInChildren<Chest>(true);
        if (chest != null && ChestManager.Instance != null)
        {
            ChestManager.Instance.AddChest(chest, objectId);
        }
        return built;
    }
}
