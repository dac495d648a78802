// Stand-in for the game's crafting stations (the game can't be had here): the station a recipe names, which opens the
// inventory window on its recipes.
using UnityEngine;

public class CraftingStation : MonoBehaviour, Interactable
{
    public string m_name = "";

    // Opens the inventory window on this station's recipes.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || InventoryGui.instance == null) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
