// Stand-in for the game's crafting stations (the game can't be had here): the station a recipe names.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}
