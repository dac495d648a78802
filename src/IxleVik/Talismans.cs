/*
 * Holds the catalog of talismans and the state of the slots they are worn in. Each talisman is a
 * string id with a tier, effect text, an optional weapon note and a biome pool. Worn ids and the
 * slot count are stored in SoulsData under "Talisman.<slot>" and "TalismanSlots". Has, Equip and
 * Options read and write those keys, and equipping needs Owns, which checks the scrolls found
 * through TalismanScrolls. Icons are loaded from png files next to the plugin and cached, while
 * RuneBlessing keeps a separate on/off flag in SoulsData and mirrors it onto a registered status
 * effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Talismans: bind-scroll finds worn in up to four slots. Each talisman is tagged er=True
    /// where it follows Elden Ring's combat, and with a weapon requirement where one applies.
    /// </summary>
    public static class Talismans
    {
        /// <summary>
        /// These ids are the values stored in the SoulsData slot keys and are part of the icon file
        /// names ("talisman_" + id). Find compares them exactly, so if a value changes, a saved
        /// slot holding the old string no longer resolves to a Def and fails Owns.
        /// </summary>
        public const string GreydwarfPebble = "RS_Tal_GreydwarfPebble";
        public const string DeerHide = "RS_Tal_DeerHide";
        public const string BoarTusk = "RS_Tal_BoarTusk";
        public const string NeckScale = "RS_Tal_NeckScale";
        public const string Fletcher = "RS_Tal_Fletcher";
        public const string EikthyrAntler = "RS_Tal_EikthyrAntler";
        public const string TrollKnuckle = "RS_Tal_TrollKnuckle";
        public const string HuginFeather = "RS_Tal_HuginFeather";
        public const string CoreWood = "RS_Tal_CoreWood";
        public const string GreydwarfBrute = "RS_Tal_GreydwarfBrute";
        public const string ElderRootbind = "RS_Tal_ElderRootbind";
        public const string HildirStitch = "RS_Tal_HildirStitch";
        public const string BjornClaw = "RS_Tal_BjornClaw";
        public const string SkeletonArcher = "RS_Tal_SkeletonArcher";
        public const string BurialCandle = "RS_Tal_BurialCandle";
        public const string TrollHide = "RS_Tal_TrollHide";
        public const string HaldorDice = "RS_Tal_HaldorDice";
        public const string GhostLight = "RS_Tal_GhostLight";
        public const string BrennaEmber = "RS_Tal_BrennaEmber";
        public const string RancidRemains = "RS_Tal_RancidRemains";
        public const string ElderBrand = "RS_Tal_ElderBrand";
        public const string TrollSpite = "RS_Tal_TrollSpite";
        public const string HuginMuninPact = "RS_Tal_HuginMuninPact";
        public const string BlobJelly = "RS_Tal_BlobJelly";
        public const string DraugrArcher = "RS_Tal_DraugrArcher";
        public const string GuckSac = "RS_Tal_GuckSac";
        public const string LeechFang = "RS_Tal_LeechFang";
        public const string TurnipSeed = "RS_Tal_TurnipSeed";
        public const string DraugrBlade = "RS_Tal_DraugrBlade";
        public const string IronMaul = "RS_Tal_IronMaul";
        public const string Ooze = "RS_Tal_Ooze";
        public const string SunkenCrypt = "RS_Tal_SunkenCrypt";
        public const string WitheredBone = "RS_Tal_WitheredBone";
        public const string AbominationRoot = "RS_Tal_AbominationRoot";
        public const string Bloodbag = "RS_Tal_Bloodbag";
        public const string DraugrShiv = "RS_Tal_DraugrShiv";
        public const string SurtlingEmber = "RS_Tal_SurtlingEmber";
        public const string WraithStep = "RS_Tal_WraithStep";
        public const string AbominationGrip = "RS_Tal_AbominationGrip";
        public const string BogWitch = "RS_Tal_BogWitch";
        public const string DraugrElite = "RS_Tal_DraugrElite";
        public const string IronKnuckle = "RS_Tal_IronKnuckle";
        public const string LeechThirst = "RS_Tal_LeechThirst";
        public const string WishboneHeirloom = "RS_Tal_WishboneHeirloom";
        public const string WraithVeil = "RS_Tal_WraithVeil";
        public const string BonemassExultation = "RS_Tal_BonemassExultation";
        public const string UlvFang = "RS_Tal_UlvFang";
        public const string WolfPelt = "RS_Tal_WolfPelt";
        public const string BatWing = "RS_Tal_BatWing";
        public const string SilverOre = "RS_Tal_SilverOre";
        public const string DrakeScale = "RS_Tal_DrakeScale";
        public const string GolemKnuckle = "RS_Tal_GolemKnuckle";
        public const string FenringClaw = "RS_Tal_FenringClaw";
        public const string CultistHand = "RS_Tal_CultistHand";
        public const string ModerEggshell = "RS_Tal_ModerEggshell";
        public const string UlvPack = "RS_Tal_UlvPack";
        public const string DrakeTrophy = "RS_Tal_DrakeTrophy";
        public const string GolemHeart = "RS_Tal_GolemHeart";
        public const string CultistHood = "RS_Tal_CultistHood";
        public const string SilverSword = "RS_Tal_SilverSword";
        public const string CaveBat = "RS_Tal_CaveBat";
        public const string ModerWing = "RS_Tal_ModerWing";
        public const string CrystalGolem = "RS_Tal_CrystalGolem";
        public const string FenringTwin = "RS_Tal_FenringTwin";
        public const string FrozenDrakeHeart = "RS_Tal_FrozenDrakeHeart";
        public const string SilverWolf = "RS_Tal_SilverWolf";
        public const string ModerExultation = "RS_Tal_ModerExultation";
        public const string FenringPact = "RS_Tal_FenringPact";
        public const string GolemOath = "RS_Tal_GolemOath";

        /// <summary>
        /// Common is 0 and Legendary is 4, which gives five values to match the five entries each
        /// in TierOdds and TierArcs.
        /// </summary>
        public enum Tier { Common, Uncommon, Rare, Epic, Legendary }

        /// <summary>
        /// Plain data record for one talisman, filled in by T when All is built.
        /// </summary>
        public class Def
        {
            public string Id; public string Name; public string Effect;
            public string Works;
            public Tier Tier; public bool Er;
            public Heightmap.Biome Pool;
            /// <summary>
            /// Puts the weapon note before the effect when one is set, and adds a grey rich-text
            /// note when Er is true. For example, Fletcher gives "Bows: Drawing costs 15% less
            /// stamina." with no note, and Greydwarf Pebble gives its effect followed by the note.
            /// </summary>
            public string Full => (string.IsNullOrEmpty(Works) ? Effect : Works + ": " + Effect) + (Er ? " <color=#8a8478>(Elden Ring combat)</color>" : "");
            public string TierName => Tier.ToString();
            /// <summary>
            /// Wraps Name in the tier's color tag through Colored, so the name shows as Unity rich
            /// text.
            /// </summary>
            public string ColoredName => Talismans.Colored(Tier, Name);
        }

        /// <summary>
        /// Legendary has no case of its own and falls to default, and so would any out-of-range
        /// value cast to Tier.
        /// </summary>
        public static string TierColor(Tier t)
        {
            switch (t)
            {
                case Tier.Epic: return "#b77ae6";
                case Tier.Rare: return "#5d9be8";
                case Tier.Uncommon: return "#6cc46c";
                case Tier.Common: return "#b4b0a8";
                default: return "#e6bc4c";
            }
        }

        /// <summary>
        /// Builds a Unity rich-text color tag around text, for example Colored(Tier.Rare, "x")
        /// gives "&lt;color=#5d9be8&gt;x&lt;/color&gt;".
        /// </summary>
        public static string Colored(Tier t, string text)
        {
            return "<color=" + TierColor(t) + ">" + text + "</color>";
        }

        /// <summary>
        /// The five entries are in Tier order and add up to 35 + 27 + 20 + 13 + 5 = 100.
        /// </summary>
        public static readonly int[] TierOdds = { 35, 27, 20, 13, 5 };
        public static readonly int[] TierArcs = { 1, 1, 2, 2, 3 };

        /// <summary>
        /// Short names for the biome pools, passed as the last argument of T in All.
        /// </summary>
        private const Heightmap.Biome BF = Heightmap.Biome.BlackForest;
        private const Heightmap.Biome SW = Heightmap.Biome.Swamp;
        private const Heightmap.Biome MT = Heightmap.Biome.Mountain;

        /// <summary>
        /// Factory that keeps the All table compact. Without arguments, works is null (no weapon
        /// note), er is false and pool is BlackForest.
        /// </summary>
        private static Def T(string id, string name, Tier tier, string effect, string works = null, bool er = false, Heightmap.Biome pool = BF) {
            return new Def { Id = id, Name = name, Tier = tier, Effect = effect, Works = works, Er = er, Pool = pool };
        }

        /// <summary>
        /// Linear scan of All that returns the first Def whose Id matches exactly. A null, empty or
        /// unknown id returns null, so callers must check for null.
        /// </summary>
        public static Def Find(string id) { foreach (Def d in All) { if (d.Id == id) return d; } return null; }
        /// <summary>
        /// Entries are grouped by pool (BlackForest, Swamp, Mountain) and then roughly by tier.
        /// Options walks this array in order, so the equip list follows this order.
        /// </summary>
        public static readonly Def[] All = new Def[] {
            T(GreydwarfPebble, "Greydwarf Pebble Charm", Tier.Common, "Running attacks deal +10% damage.", null, true, BF),
            T(DeerHide, "Deer Hide Talisman", Tier.Common, "Rolls cost 12% less stamina.", null, true, BF),
            T(BoarTusk, "Boar Tusk Talisman", Tier.Common, "Poise +15%.", null, false, BF),
            T(NeckScale, "Neck Scale Charm", Tier.Common, "Guard counters deal +10% damage.", null, true, BF),
            T(Fletcher, "Fletcher's Charm", Tier.Common, "Drawing costs 15% less stamina.", "Bows", false, BF),
            T(EikthyrAntler, "Eikthyr's Antler Talisman", Tier.Uncommon, "Jump attacks deal +15% damage.", null, true, BF),
            T(TrollKnuckle, "Troll Knuckle Talisman", Tier.Uncommon, "Charged heavy attacks deal +15% damage.", "Maces and sledges", true, BF),
            T(HuginFeather, "Hugin's Feather Talisman", Tier.Uncommon, "Roll attacks deal +15% damage.", null, true, BF),
            T(CoreWood, "Core Wood Charm", Tier.Uncommon, "+12% damage in power stance (one weapon in both hands).", "Axes", true, BF),
            T(GreydwarfBrute, "Greydwarf Brute Medallion", Tier.Uncommon, "Attacks while dual wielding deal +10% damage.", null, true, BF),
            T(ElderRootbind, "Elder's Rootbind Talisman", Tier.Rare, "A jump attack slows enemies around where you land by 25% for 2 s.", null, true, BF),
            T(HildirStitch, "Hildir's Last Stitch", Tier.Rare, "Below 25% health, rolls and backsteps have longer i-frames.", null, true, BF),
            T(BjornClaw, "Bjorn's Claw Talisman", Tier.Rare, "Each hit of a combo adds +3% damage, up to +15%. Rolling resets it.", "Fists and claws", false, BF),
            T(SkeletonArcher, "Skeleton Archer's Medallion", Tier.Rare, "Arrows on staggered enemies are criticals (x1.25).", "Bows", false, BF),
            T(BurialCandle, "Burial Candle Icon", Tier.Rare, "A spell cast within 1 s of a roll costs no eitr.", "Sacred seals", false, BF),
            T(TrollHide, "Troll Hide Talisman", Tier.Epic, "Poise is doubled while you charge a heavy attack.", null, true, BF),
            T(HaldorDice, "Haldor's Loaded Dice", Tier.Epic, "Feinting a heavy restores 10 stamina, and your next light attack deals +15% stance damage.", null, true, BF),
            T(GhostLight, "Ghost Light Talisman", Tier.Epic, "Rolling through an attack gives +10% damage for 3 s.", null, true, BF),
            T(BrennaEmber, "Brenna's Ember Charm", Tier.Epic, "Roll right after attacking, and the roll attack costs no stamina.", null, true, BF),
            T(RancidRemains, "Rancid Remains Medallion", Tier.Epic, "Backstabs and ripostes deal +15% and give their stamina back.", "Knives", false, BF),
            T(ElderBrand, "The Elder's Brand", Tier.Legendary, "A perfect guard makes your next heavy attack start fully charged.", null, true, BF),
            T(TrollSpite, "Troll's Spite Talisman", Tier.Legendary, "Hits taken while charging a heavy can't knock you down, and 30% of the damage is added to the heavy.", null, true, BF),
            T(HuginMuninPact, "Hugin and Munin's Pact", Tier.Legendary, "A backstab makes nearby enemies lose track of you for 2 s.", null, false, BF),
            T(BlobJelly, "Blob Jelly Talisman", Tier.Common, "Poise +20% while guarding.", null, false, SW),
            T(DraugrArcher, "Draugr Archer's Charm", Tier.Common, "Arrows deal +8% to enemies 20 m or more away.", "Bows", false, SW),
            T(GuckSac, "Guck Sac Talisman", Tier.Common, "Jumping costs 15% less stamina.", null, false, SW),
            T(LeechFang, "Leech Fang Charm", Tier.Common, "Backstep attacks deal +12% damage.", null, true, SW),
            T(TurnipSeed, "Turnip Seed Charm", Tier.Common, "Sneaking drains 30% less stamina.", null, false, SW),
            T(DraugrBlade, "Draugr Blade Charm", Tier.Uncommon, "The 3rd and later hits of a light combo deal +12% damage.", "Swords", true, SW),
            T(IronMaul, "Iron Maul Talisman", Tier.Uncommon, "Jump attacks deal +20% stance damage.", "Maces and sledges", true, SW),
            T(Ooze, "Ooze Talisman", Tier.Uncommon, "Poison buildup from your weapons +15% (only weapons that already poison).", null, false, SW),
            T(SunkenCrypt, "Sunken Crypt Medallion", Tier.Uncommon, "Hits on an enemy that hasn't noticed you deal +20%.", null, false, SW),
            T(WitheredBone, "Withered Bone Talisman", Tier.Uncommon, "Guard counters cost 20% less stamina.", null, true, SW),
            T(AbominationRoot, "Abomination Root Charm", Tier.Rare, "Heavy attacks root the enemies they hit: 40% slower for 1.5 s.", "Atgeirs", false, SW),
            T(Bloodbag, "Bloodbag Talisman", Tier.Rare, "Hitting an enemy that's building up bleed heals you 1% of your max health (once a second).", null, false, SW),
            T(DraugrShiv, "Draugr Shiv Insignia", Tier.Rare, "Each backstab within 10 s of the last adds +5% to backstabs, up to +20%.", "Knives", false, SW),
            T(SurtlingEmber, "Surtling Ember Icon", Tier.Rare, "Each spell you cast adds +5% spell damage for 10 s, up to +20%.", "Sacred seals", false, SW),
            T(WraithStep, "Wraith Step Charm", Tier.Rare, "Rolling through an attack gives back that roll's stamina.", null, true, SW),
            T(AbominationGrip, "Abomination Grip Talisman", Tier.Epic, "In power stance (one weapon in both hands), blocked hits cost 30% less stamina.", null, false, SW),
            T(BogWitch, "Bog Witch's Charm", Tier.Epic, "Once every 30 s, the next status buildup that would fill on you is shrugged off.", null, false, SW),
            T(DraugrElite, "Draugr Elite's Medallion", Tier.Epic, "While dual wielding, every 4th hit in a row deals +25% stance damage.", null, true, SW),
            T(IronKnuckle, "Iron Knuckle Insignia", Tier.Epic, "The 4th hit of a combo without rolling deals +30% stance damage.", "Fists and claws", false, SW),
            T(LeechThirst, "Leech's Thirst Talisman", Tier.Epic, "Charged heavy attacks heal you for 3% of the damage they deal.", null, true, SW),
            T(BonemassExultation, "Bonemass's Exultation", Tier.Legendary, "While you have poison buildup on you, or are poisoned, you deal +20% damage.", null, false, SW),
            T(WishboneHeirloom, "Wishbone Heirloom", Tier.Legendary, "Once every 2 minutes, a hit that would kill you leaves you at 1 health.", null, false, SW),
            T(WraithVeil, "Wraith's Concealing Veil", Tier.Legendary, "While crouching, enemies more than 10 m away can't see you, and your first attack from a crouch is a critical (x2).", null, false, SW),
            T(UlvFang, "Ulv Fang Charm", Tier.Common, "Hitting an enemy within 1 s after its attack ends deals +15% damage.", null, false, MT),
            T(WolfPelt, "Wolf Pelt Talisman", Tier.Common, "Hits to an enemy's back or side (not backstabs) deal +12% damage.", null, false, MT),
            T(BatWing, "Bat Wing Charm", Tier.Common, "Backsteps have 4 more i-frames.", null, true, MT),
            T(SilverOre, "Silver Ore Charm", Tier.Common, "Guard counters deal +20% stance damage.", null, true, MT),
            T(DrakeScale, "Drake Scale Charm", Tier.Common, "Each hit you take lowers the next one's damage by 4%, up to 20%. Resets after 5 s without being hit.", null, false, MT),
            T(GolemKnuckle, "Stone Golem Knuckle Talisman", Tier.Uncommon, "A charged heavy that's blocked still deals its full stance damage.", "Maces and sledges", true, MT),
            T(FenringClaw, "Fenring Claw Charm", Tier.Uncommon, "Every 5th hit in a row heals 2% of your max health.", "Fists and claws", false, MT),
            T(CultistHand, "Cultist's Severed Hand", Tier.Uncommon, "After you take a hit, your next attack within 2 s deals +20% damage.", null, false, MT),
            T(ModerEggshell, "Moder's Eggshell Charm", Tier.Uncommon, "A thrown spear that hits gives back the stamina it cost, and is a critical (x1.25) on a staggered enemy.", "Spears", false, MT),
            T(UlvPack, "Ulv Pack Medallion", Tier.Uncommon, "+5% damage for each enemy within 8 m that's targeting you, up to +20%.", null, false, MT),
            T(DrakeTrophy, "Drake Trophy Talisman", Tier.Rare, "Arrows released mid-jump deal +25% damage.", "Bows", false, MT),
            T(GolemHeart, "Stone Golem Heart Talisman", Tier.Rare, "A perfect guard gives back all the stamina it cost and deals 30% stance damage to the attacker.", "Shields", false, MT),
            T(CultistHood, "Cultist's Hood Charm", Tier.Rare, "A spell that kills its target gives back 50% of its eitr.", "Sacred seals", false, MT),
            T(SilverSword, "Silver Sword Insignia", Tier.Rare, "The first light attack after a guard counter is a critical (x1.3).", "Swords", true, MT),
            T(CaveBat, "Mountain Cave Bat Charm", Tier.Rare, "Stamina keeps regenerating while you guard, at half speed.", null, false, MT),
            T(ModerWing, "Moder's Wing Talisman", Tier.Epic, "Jump attacks deal +1% damage for every 0.1 m you fell before landing, up to +30%.", null, true, MT),
            T(CrystalGolem, "Crystal Golem Talisman", Tier.Epic, "Every 20 s, the next hit you take can't stagger you or knock you down.", null, false, MT),
            T(FenringTwin, "Fenring Twin Insignia", Tier.Epic, "Hitting the same enemy with both weapons within 0.5 s deals +25% stance damage.", "Dual wielding", true, MT),
            T(FrozenDrakeHeart, "Frozen Drake Heart", Tier.Epic, "Below 30% stamina your attacks cost 30% less stamina, but you take 10% more damage.", null, false, MT),
            T(SilverWolf, "Silver Wolf Medallion", Tier.Epic, "A heavy attack that hits 3 or more enemies deals +20% to all of them.", "Atgeirs", false, MT),
            T(ModerExultation, "Moder's Exultation", Tier.Legendary, "Killing an enemy refills your stamina, and your next roll within 3 s has double i-frames.", null, true, MT),
            T(FenringPact, "Fenring's Moonlit Pact", Tier.Legendary, "At night, backstabs and ripostes deal +20% damage and heal you for 10% of your max health.", null, false, MT),
            T(GolemOath, "The Stone Golem's Oath", Tier.Legendary, "While you stand still and guard, your guard can't be broken, and each blocked hit adds +5% to your next attack, up to +40%.", null, false, MT),
        };

        /// <summary>
        /// Upper bound for Slots. Slot indexes run from 0 to Slots - 1.
        /// </summary>
        public const int MaxSlots = 4;

        public static int Slots
        {
            // Clamping means a stored value of 0 or less reads as one slot, and anything above 4
            // reads as 4.
            get { return Mathf.Clamp(SoulsData.GetInt("TalismanSlots"), 1, MaxSlots); }
            // Writes are clamped too, so setting 7 stores 4 and setting 0 stores 1.
            set { SoulsData.SetInt("TalismanSlots", Mathf.Clamp(value, 1, MaxSlots)); }
        }

        /// <summary>
        /// Slot index is zero-based, which is why Equip logs slot + 1. A null from SoulsData
        /// becomes "", and "" means the slot is empty.
        /// </summary>
        public static string InSlot(int slot) { return SoulsData.GetString("Talisman." + slot) ?? ""; }
        /// <summary>
        /// Optional extra source of a worn talisman. While it is null, only the numbered slots
        /// count. Once assigned, the id it returns counts as worn in Has.
        /// </summary>
        public static Func<string> InventorySlot;

        public static bool Has(string id)
        {
            // The callback is checked first, and any exception it throws is swallowed so the check
            // falls through to the numbered slots.
            try { if (InventorySlot != null && InventorySlot() == id) return true; } catch { }
            // If SoulsData can't be made ready, the slots are not read and the talisman counts as
            // not worn.
            if (!SoulsData.Ensure()) return false;
            // Only slots below the current Slots count are checked, so an id left in a higher slot
            // after the count is lowered is not counted.
            for (int s = 0; s < Slots; s++) { if (InSlot(s) == id) return true; }
            return false;
        }

        /// <summary>
        /// All three checks must pass: the id is non-empty, the id is in the catalog, and its
        /// scroll is in TalismanScrolls.Found().
        /// </summary>
        public static bool Owns(string id) { return !string.IsNullOrEmpty(id) && Find(id) != null && TalismanScrolls.Found().Contains(id); }

        /// <summary>
        /// Writes one slot. Passing null or "" clears it, and a non-empty id that isn't owned is
        /// ignored without a log. Equip does not look at other slots, but Options leaves out ids
        /// worn in them.
        /// </summary>
        public static void Equip(Player p, int slot, string id)
        {
            // Re-equipping the same id returns before the write and the log line.
            if (InSlot(slot) == id) return;
            if (!string.IsNullOrEmpty(id) && !Owns(id)) return;
            // A null id is stored as "" so that InSlot always sees an empty slot as "".
            SoulsData.SetString("Talisman." + slot, id ?? "");
            Def d = Find(id);
            // Find(null) and Find("") return null, so clearing a slot logs "empty".
            Plugin.Log.LogInfo("Talisman slot " + (slot + 1) + ": " + (d != null ? d.Name : "empty"));
        }

        /// <summary>
        /// ImageConversion.LoadImage is looked up by reflection from its module. If the type or
        /// method isn't found this stays null, and Png then skips decoding, so the sprite is built
        /// from the blank 2x2 texture.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// Cache keyed by icon name without extension. Failed or missing loads are stored as null,
        /// so a missing file is not checked again while the static cache lives.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// An empty id returns null right away, without touching the cache or the disk.
        /// </summary>
        public static Sprite Icon(string id) { return string.IsNullOrEmpty(id) ? null : Png("talisman_" + id); }
        /// <summary>
        /// Lowercases the tier name, for example Tier.Epic loads "scroll_epic.png".
        /// </summary>
        public static Sprite TierScrollIcon(Tier t) { return Png("scroll_" + t.ToString().ToLowerInvariant()); }

        /// <summary>
        /// Returns the cached sprite when there is one. Otherwise it loads "&lt;plugin
        /// folder&gt;/icons/&lt;name&gt;.png", makes a centered sprite covering the whole texture,
        /// and caches the result whether it succeeded or not.
        /// </summary>
        internal static Sprite Png(string name)
        {
            if (icons.TryGetValue(name, out Sprite cached)) return cached;
            Sprite sp = null;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "icons", name + ".png");
                if (File.Exists(path))
                {
                    // The 2x2 size is only a starting point, because LoadImage resizes the texture
                    // to the image's real size. RGBA32 keeps transparency, and mipmaps are turned
                    // off.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                    LoadImage?.Invoke(null, new object[] { tex, File.ReadAllBytes(path) });
                    // The rect reads width and height after loading, so it covers the decoded
                    // image rather than 2x2.
                    sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Icon " + name + ": " + e.Message); }
            // Stores the result even when it is null, so later calls for the same name return at
            // once.
            icons[name] = sp;
            return sp;
        }

        /// <summary>Equip choices for a slot: "" (empty), the currently worn one (if still owned), then unequipped owned talismans.</summary>
        public static List<string> Options(Player p, int slot)
        {
            // The list always starts with "" (empty). The slot's current id comes next whenever it
            // is non-empty, without an ownership check. For example, with slot 0 holding Deer
            // Hide, slot 1 holding Boar Tusk and Fletcher also owned, Options(p, 0) gives "", Deer
            // Hide, Fletcher.
            List<string> opts = new List<string> { "" };
            string cur = InSlot(slot);
            if (cur != "") opts.Add(cur);
            foreach (Def d in All)
            {
                // The Contains test keeps the current id from being listed twice, and the
                // ownership test drops talismans whose scroll hasn't been found.
                if (opts.Contains(d.Id) || !Owns(d.Id)) continue;
                bool worn = false;
                // A talisman worn in any other slot below Slots is left out, so the player can't
                // pick the same talisman for two slots.
                for (int s = 0; s < Slots; s++) { if (s != slot && InSlot(s) == d.Id) worn = true; }
                if (!worn) opts.Add(d.Id);
            }
            return opts;
        }

        // No talisman body bonuses, in game or worn.
        public static float HealthMult { get { return 1f; } }
        /// <summary>
        /// Fixed at 1, so anything that multiplies by it is left unchanged.
        /// </summary>
        public static float EitrMult { get { return 1f; } }
        public static float StaminaMult { get { return 1f; } }
    }

    /// <summary>
    /// On/off blessing stored in SoulsData as "RuneBlessing" = 1 or 0. Its multipliers apply only
    /// while that flag is set, and a status effect shows it on the player.
    /// </summary>
    public static class RuneBlessing
    {
        public const string SEName = "SE_RS_RuneBlessing";
        private static StatusEffect se;
        /// <summary>
        /// Reads as false when SoulsData can't be made ready, so both multipliers then fall back to
        /// 1.
        /// </summary>
        public static bool Active { get { return SoulsData.Ensure() && SoulsData.GetInt("RuneBlessing") == 1; } }
        public static void Set(bool on) { SoulsData.SetInt("RuneBlessing", on ? 1 : 0); }
        /// <summary>
        /// For example, a caller multiplying 200 max health gets 220 while the blessing is active,
        /// and rune rewards go up by a factor of 1.25.
        /// </summary>
        public static float HealthMult { get { return Active ? 1.10f : 1f; } }
        public static float RuneMult { get { return Active ? 1.25f : 1f; } }

        /// <summary>
        /// Computed from the same name that Register gives the status effect, which is how the
        /// SEMan calls in SyncIcon find that effect by hash.
        /// </summary>
        public static int Hash { get { return SEName.GetStableHashCode(); } }
        public static void Register()
        {
            // Builds a bare StatusEffect that carries only the name, display name and tooltip, and
            // registers it with Jotunn's ItemManager so that it can be looked up by Hash.
            se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = SEName;
            se.m_name = "Rune Blessing";
            se.m_tooltip = "+10% max health and +25% runes from kills until you die.";
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }
        /// <summary>
        /// Does nothing until Register has created the effect. The icon is set on that one shared
        /// instance.
        /// </summary>
        public static void SetIcon(Sprite icon) { if (se != null) se.m_icon = icon; }
        /// <summary>
        /// Adds or removes the status effect so that it matches Active, and makes no change when
        /// they already agree. A null player, or one without an SEMan, is skipped. Because it only
        /// compares the two, it must be called again after Set for the change to show.
        /// </summary>
        public static void SyncIcon(Player p)
        {
            SEMan sm = p?.GetSEMan(); if (sm == null) return;
            bool has = sm.HaveStatusEffect(Hash);
            if (Active && !has) sm.AddStatusEffect(Hash);
            else if (!Active && has) sm.RemoveStatusEffect(Hash);
        }
    }
}
