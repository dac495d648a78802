// Stand-in for Jotunn.Managers (the modding library can't be had here): prefab, piece, item, recipe and console-command registries.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Stand-in: the game's start raises it once its own prefabs exist.
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public List<GameObject> Prefabs { get; } = new List<GameObject>();

        // Stand-in: added once the game's scene is there, so the prefab joins it now.
        public void AddPrefab(GameObject prefab)
        {
            if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab);
            if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }

        // Own prefabs first, then the game's items.
        public GameObject GetPrefab(string name)
        {
            foreach (GameObject p in Prefabs) if (p != null && p.name == name) return p;
            if (ObjectDB.instance != null)
                foreach (GameObject p in ObjectDB.instance.m_items) if (p != null && p.name == name) return p;
            return null;
        }
    }

    public class PieceManager
    {
        static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        // Stand-in: added once the game's items and tools are there, so the piece gets its cost from the item prefabs
        // and joins its tool's table now.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || Pieces.Contains(customPiece)) return false;
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            var requirements = new List<Piece.Requirement>();
            foreach (var r in customPiece.PieceConfig.Requirements)
                requirements.Add(new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount });
            customPiece.Piece.m_resources = requirements.ToArray();
            GetPieceTable(customPiece.PieceConfig.PieceTable).m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }

        // A table by its prefab's name or its short one ("Hammer" for _HammerPieceTable), as the game's tools hold it.
        private static PieceTable GetPieceTable(string name)
        {
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                var table = item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (table != null && (table.name == name || table.name == "_" + name + "PieceTable")) return table;
            }
            return null;
        }
    }

    public class ItemManager
    {
        static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        // Raised each time the game's item database is made (every world load), after it took the items in.
        public static event Action OnItemsRegistered;
        public static void InvokeOnItemsRegistered() => OnItemsRegistered?.Invoke();

        // Everything added so far; ObjectDB.Awake takes these in when the database is made later.
        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();
        public List<CustomRecipe> Recipes { get; } = new List<CustomRecipe>();

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (statusEffect?.StatusEffect == null || StatusEffects.Contains(statusEffect)) return false;
            StatusEffects.Add(statusEffect);
            if (ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(statusEffect.StatusEffect))
                ObjectDB.instance.m_StatusEffects.Add(statusEffect.StatusEffect);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            if (recipe?.Recipe == null || Recipes.Contains(recipe)) return false;
            Recipes.Add(recipe);
            if (ObjectDB.instance != null && !ObjectDB.instance.m_recipes.Contains(recipe.Recipe))
                ObjectDB.instance.m_recipes.Add(recipe.Recipe);
            return true;
        }

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || Items.Contains(item)) return false;
            Items.Add(item);
            if (ObjectDB.instance != null && !ObjectDB.instance.m_items.Contains(item.ItemPrefab))
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
            return true;
        }
    }

    public class CommandManager
    {
        static CommandManager instance;
        public static CommandManager Instance => instance ??= new CommandManager();

        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd != null && !CustomCommands.Contains(cmd)) CustomCommands.Add(cmd);
        }
    }
}
