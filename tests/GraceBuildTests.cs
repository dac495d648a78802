/*
 * Tests that the built-grace limit counts graces anywhere in the world, unloaded ones included,
 * and frees a slot when one is removed, and that switching difficulty off restores a world file's
 * own damage modifiers while an active preset overrides them.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The grace limit counts the world's graces; a world's own difficulty modifiers.</summary>
    public class GraceBuildTests
    {
        [Fact]
        public void TheLimitCountsGracesFarAwayAndRemovingOneOffersItAgain()
        {
            var p = WorldTests.Start();
            Host.Set("Systems", "Built graces per world", "2");
            var hammer = WorldTests.Hammer(p);
            WorldTests.Place(hammer);
            p.TeleportTo(new Vector3(3000f, 30f, 0f), Quaternion.identity, true);
            Host.Tick();
            // After teleporting 3000 m away the first grace is unloaded, yet it still counts
            // toward the limit of two.
            Assert.Empty(Piece.s_allPieces);   // the first grace is unloaded
            WorldTests.Place(hammer);
            Assert.DoesNotContain(hammer.GetAvailablePieces(), x => x.name == SiteOfGrace.PrefabName);

            // The middle mouse button removes the grace just placed, freeing a slot so the hammer
            // offers graces again.
            Input.Press(KeyCode.Mouse2);
            Host.Tick();
            Input.Release(KeyCode.Mouse2);
            Assert.Contains(hammer.GetAvailablePieces(), x => x.name == SiteOfGrace.PrefabName);
        }

        [Fact]
        public void OffGivesBackAWorldsOwnModifiersAndAPresetHoldsOverThem()
        {
            Host.Boot("[Difficulty]\nDifficulty = Hard\n");
            Directory.CreateDirectory(Path.Combine(Host.Dir, "worlds"));
            File.WriteAllText(Path.Combine(Host.Dir, "worlds", "world.json"), "{\"GlobalKeys\":[\"enemydamage 200\",\"playerdamage 50\"]}");
            Host.World();
            // The Hard preset's rate of 1.4 holds over the world's enemydamage 200.
            Assert.Equal(1.4f, Game.m_enemyDamageRate);

            Host.Set("Difficulty", "Difficulty", "Off");
            // Off restores the world's own 200 and 50 percent, as rates 2 and 0.5.
            Assert.Equal(new[] { 2f, 0.5f }, new[] { Game.m_enemyDamageRate, Game.m_playerDamageRate });
        }
    }
}
