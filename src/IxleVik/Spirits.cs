using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Spirits the Calling Bell calls: owned and worn on this character.</summary>
    public static class Spirits
    {
        public class Def
        {
            public string Id, Name, Blurb;
            public float Eitr, Life, Cooldown;
        }

        /// <summary>The Calling Bell's prefab.</summary>
        public const string Bell = "RS_CallingBell";
        private const string ItemPrefix = "RS_Spirit_";

        public static ConfigEntry<bool> Enabled;
        public static bool On => Enabled != null && Enabled.Value;
        public static readonly List<Def> All = new List<Def>
        {
            new Def { Id = "wolves", Name = "Lone Wolf Ashes", Blurb = "Three spirit wolves hunt beside you.", Eitr = 30f, Life = 60f, Cooldown = 600f },
            new Def { Id = "mimic", Name = "Mimic Veil", Blurb = "A mimic of you, in your gear, fights as you do.", Eitr = 60f, Life = 90f, Cooldown = 900f },
        };
        public static string Worn => SoulsData.GetString("Spirit") ?? "";
        public static bool Owns(string id) => Owned().Contains(id);
        public static Def Find(string id) => All.Find(d => d.Id == id);
        public static List<string> Owned() => (SoulsData.GetString("Spirits") ?? "").Split(',').Where(s => s != "").ToList();
        public static void Wear(string id) => SoulsData.SetString("Spirit", id);

        public static void Unlock(string id)
        {
            var owned = Owned();
            if (!owned.Contains(id)) SoulsData.SetString("Spirits", string.Join(",", owned.Append(id)));
        }

        /// <summary>When each spirit answers the bell again (game time), by id.</summary>
        private static readonly Dictionary<string, float> readyAt = new Dictionary<string, float>();
        /// <summary>The body the Mimic Veil fills with the player's gear.</summary>
        private static GameObject mimic;

        /// <summary>The Calling Bell (a forge recipe), the spirits as trader items (the Lone Wolf Ashes at Haldor,
        /// the Mimic Veil at Hildir once her three chests are back) and the mimic's body.</summary>
        public static void Register()
        {
            var bell = SoulsItems.AddItem(Bell, "Calling Bell", "Calls the spirit you wear, if your eitr allows and it has rested since its last call.", Ring);
            bell.m_itemData.m_shared.m_maxStackSize = 1;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + Bell;
            recipe.m_item = bell;
            recipe.m_craftingStation = ZNetScene.instance.GetPrefab("forge")?.GetComponent<CraftingStation>();
            recipe.m_resources = new[] { Needs("Bronze", 2), Needs("RoundLog", 4) };
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false));

            foreach (var def in All)
            {
                var item = SoulsItems.AddItem(ItemPrefix + def.Id, def.Name, def.Blurb + " Use it to unlock the spirit on this character.", p => Learn(p, def));
                if (def.Id == "wolves")
                {
                    SoulsItems.Sell("Haldor", item, 1500);
                }
                else
                {
                    SoulsItems.Sell("Hildir", item, 3000, "hildir3");
                }
            }

            mimic = new GameObject("RS_SpiritMimic");
            mimic.SetActive(false);
            mimic.AddComponent<ZNetView>();
            var body = mimic.AddComponent<Humanoid>();
            body.m_name = "Mimic";
            body.m_faction = Character.Faction.Players;
            mimic.AddComponent<MonsterAI>();
            PrefabManager.Instance.AddPrefab(mimic);
        }

        private static Piece.Requirement Needs(string prefab, int amount)
        {
            return new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>(), m_amount = amount };
        }

        /// <summary>A spirit bought from a trader: used, it is unlocked; one already owned is kept.</summary>
        private static bool Learn(Player p, Def def)
        {
            if (Owns(def.Id))
            {
                p.Message(MessageHud.MessageType.Center, "You already have the " + def.Name);
                return false;
            }
            Unlock(def.Id);
            p.Message(MessageHud.MessageType.Center, def.Name + " unlocked: wear it at a Site of Grace");
            return true;
        }

        /// <summary>The Calling Bell calls the worn spirit: it spends the spirit's eitr and starts its cooldown.
        /// Nothing worn, too little eitr or a spirit still resting is said and costs nothing. The bell is never
        /// used up.</summary>
        private static bool Ring(Player p)
        {
            if (!On)
            {
                return false;
            }
            var def = Find(Worn);
            if (def == null)
            {
                p.Message(MessageHud.MessageType.Center, "You wear no spirit: pick one at a Site of Grace");
                return false;
            }
            if (readyAt.TryGetValue(def.Id, out float ready) && Time.time < ready)
            {
                p.Message(MessageHud.MessageType.Center, $"The {def.Name} answers again in {ready - Time.time:0} s");
                return false;
            }
            if (p.GetEitr() < def.Eitr)
            {
                p.Message(MessageHud.MessageType.Center, $"Not enough eitr: the {def.Name} needs {def.Eitr:0}");
                return false;
            }
            p.UseEitr(def.Eitr);
            readyAt[def.Id] = Time.time + def.Cooldown;
            if (def.Id == "wolves")
            {
                var wolf = ZNetScene.instance.GetPrefab("Wolf");
                for (int i = 0; i < 3; i++)
                {
                    Call(p, wolf, def, i * 120f);
                }
            }
            else
            {
                var body = (Humanoid)Call(p, mimic, def, 0f);
                // The mimic wears copies of what the player has on, and has the player's health.
                foreach (var item in p.GetInventory().GetAllItems().Where(p.IsItemEquiped).ToList())
                {
                    var copy = item.Clone();
                    body.GetInventory().AddItem(copy);
                    body.EquipItem(copy);
                }
                body.SetMaxHealth(p.GetMaxHealth());
                body.SetHealth(p.GetMaxHealth());
            }
            p.Message(MessageHud.MessageType.Center, "The " + def.Name + " answers the bell");
            return false;
        }

        /// <summary>One ally from a prefab, two metres from the player at that angle: tamed, following the player,
        /// and gone after the spirit's life.</summary>
        private static Character Call(Player p, GameObject prefab, Def def, float angle)
        {
            var at = p.transform.position + Quaternion.Euler(0f, angle, 0f) * p.transform.forward * 2f;
            var go = Object.Instantiate(prefab, at, p.transform.rotation);
            var ally = go.GetComponent<Character>();
            ally.SetTamed(true);
            go.GetComponent<MonsterAI>().SetFollowTarget(p.gameObject);
            go.AddComponent<Fade>().Until = Time.time + def.Life;
            return ally;
        }

        /// <summary>Takes a called spirit away when its life is over.</summary>
        private class Fade : MonoBehaviour
        {
            public float Until;

            private void Update()
            {
                if (Time.time >= Until)
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>With summons off, traders keep the spirits back.</summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        private static class StockPatch
        {
            private static void Postfix(List<Trader.TradeItem> __result)
            {
                if (!On)
                {
                    __result.RemoveAll(t => t.m_prefab != null && t.m_prefab.name.StartsWith(ItemPrefix));
                }
            }
        }

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Spirits", "Summons", true, "Spirits and the Calling Bell.");
        }
    }
}
