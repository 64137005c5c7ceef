/*
 * Drives enemies through PluginRound's stepped rounds and reads their fields afterwards.
 * EnemyJobTests runs as host and also checks what lands in Scene.Client's
 * CustomMessagingManager.Unhandled list. ClientEnemyEventTests runs as the client instead. It
 * hand-builds named messages, sends them from the server or from a third network manager, and
 * checks that only the server's messages change an enemy.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using StandIn;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SolraTia.Tests;

public sealed class EnemyJobTests : PluginRound
{
    /// <summary>
    /// Spawns from the first vent found; the scene places four at y = -100. The cast throws
    /// InvalidCastException if the last enemy in SpawnedEnemies is not a cadaver bloom.
    /// </summary>
    private static CadaverBloomAI BloomFromVent()
    {
        EnemyVent vent = Object.FindObjectsOfType<EnemyVent>()[0];
        vent.enemyType = Scene.EnemyTypes[typeof(CadaverBloomAI)];
        Manager.SpawnEnemyFromVent(vent);
        return (CadaverBloomAI)Manager.SpawnedEnemies.Last();
    }

    [Fact]
    public void ABloomFromAVentOnAdamanceBurstsAtTheFirstLivingPlayerAndTellsTheClient()
    {
        Floor("Adamance");
        // The scene controls only players 0 and 1, so with player 0 dead, player 1 is the only
        // living controlled target.
        Player(0).isPlayerDead = true;
        CadaverBloomAI bloom = BloomFromVent();
        // The burst must not come within 5 steps but must come by step 15.
        Steps(5);
        Assert.False(bloom.hasBurst);
        Steps(10);

        Assert.True(bloom.hasBurst);
        Assert.Same(Player(1), bloom.burstTarget);
        var message = Assert.Single(Scene.Client.CustomMessagingManager.Unhandled);
        Assert.Equal((NetworkManager.ServerClientId, EnemyEvents.Bloom), (message.Sender, message.Payload[0]));
    }

    [Fact]
    public void ABloomThatDiesOrOutlivesItsRoundBeforeItsBurstOrComesOutElsewhereDoesNothing()
    {
        Floor("Adamance");
        CadaverBloomAI dead = BloomFromVent();
        dead.isEnemyDead = true;
        Steps(20);
        CadaverBloomAI lastRound = BloomFromVent();
        Floor("Adamance");
        Steps(20);
        Floor("March");
        CadaverBloomAI elsewhere = BloomFromVent();
        Steps(20);

        Assert.False(dead.hasBurst || lastRound.hasBurst || elsewhere.hasBurst);
        Assert.Empty(Scene.Client.CustomMessagingManager.Unhandled);
    }

    [Fact]
    public void ListedEnemiesTakeTheirAreaFromTheirHeightAndTheJesterLooksInItsOwnArea()
    {
        Floor("Adamance");
        // Both stand on the ground at y = 0, yet only the hoarder bug must count as outside.
        HoarderBugAI outside = Spawn<HoarderBugAI>(new Vector3(30, 0, 0));
        SandSpiderAI unlisted = Spawn<SandSpiderAI>(new Vector3(30, 0, 0));
        Steps(1);
        Assert.True(outside.isOutside);
        Assert.False(unlisted.isOutside);

        Floor("Embrion");
        JesterAI jester = Spawn<JesterAI>(new Vector3(30, 0, 0));
        Steps(1);
        Assert.True(jester.isOutside);
        // All four players stand at y = 0 and only players 0 and 1 are controlled, so the outside
        // jester counts those 2.
        Assert.Equal(2, jester.playersInside);
    }

    [Fact]
    public void AHurtingHoarderBugOrBaboonHitDropsTheHeldItemAndAPufferHitKills()
    {
        PlayerControllerB player = Player(0);
        Collider body = player.GetComponent<Collider>();
        GrabbableObject held = Object.Instantiate(StartOfRound.Instance.allItemsList.itemsList[0].spawnPrefab, Vector3.zero, Quaternion.identity).GetComponent<GrabbableObject>();
        // A hit of 0 damage must leave the item held and a hit of 10 must drop it. After two hits
        // of 10, health is 80.
        foreach (HittingEnemyAI enemy in new HittingEnemyAI[] { Spawn<HoarderBugAI>(Vector3.zero), Spawn<BaboonBirdAI>(Vector3.zero) })
        {
            player.currentlyHeldObjectServer = held;
            enemy.hitDamage = 0;
            enemy.OnCollideWithPlayer(body);
            Assert.Same(held, player.currentlyHeldObjectServer);
            enemy.hitDamage = 10;
            enemy.OnCollideWithPlayer(body);
            Assert.Null(player.currentlyHeldObjectServer);
        }
        Assert.Equal((80, false), (player.health, player.isPlayerDead));

        // The puffer's hitDamage is 20 in the scene, which would leave 60 of 80, yet the player
        // must die of Mauling.
        Spawn<PufferAI>(Vector3.zero).OnCollideWithPlayer(body);
        Assert.Equal((true, CauseOfDeath.Mauling), (player.isPlayerDead, player.causeOfDeath));
    }
}

public sealed class ClientEnemyEventTests : PluginRound
{
    /// <summary>
    /// Scene.Build with host false makes the client's manager the singleton and player 1 the local
    /// player.
    /// </summary>
    public ClientEnemyEventTests() : base(host: false) { }

    /// <summary>
    /// The message name is read by reflection from EnemyEvents' private static Message field. The
    /// payload is the event byte, the 8-byte object id, a 4-byte player index, the position and a
    /// zero vector, 37 bytes of the 64 reserved.
    /// </summary>
    private static void Send(NetworkManager from, byte action, EnemyAI enemy, int player, Vector3 position)
    {
        string name = (string)typeof(EnemyEvents).GetField("Message", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        using var writer = new FastBufferWriter(64, Allocator.Temp);
        writer.WriteValueSafe(action);
        writer.WriteValueSafe(enemy.NetworkObjectId);
        writer.WriteValueSafe(player);
        writer.WriteValueSafe(position);
        writer.WriteValueSafe(Vector3.zero);
        from.CustomMessagingManager.SendNamedMessage(name, 1, writer);
    }

    [Fact]
    public void AClientReplaysTheServersEventsAndDropsOthers()
    {
        Floor("Adamance");
        CadaverBloomAI bloom = Spawn<CadaverBloomAI>(new Vector3(0, -100, 0)), other = Spawn<CadaverBloomAI>(new Vector3(0, -100, 0));
        // Client id 2 is neither server nor client, so this Bloom must be ignored.
        Send(new NetworkManager(2), EnemyEvents.Bloom, other, 0, Vector3.zero);
        Send(Scene.Server, EnemyEvents.Bloom, bloom, 1, new Vector3(1, -100, 2));
        Steps(1);
        Assert.False(other.hasBurst);
        Assert.Equal((true, Player(1), new Vector3(1, -100, 2)), (bloom.hasBurst, bloom.burstTarget, bloom.transform.position));

        DressGirlAI ghost = Spawn<DressGirlAI>(new Vector3(0, -100, 0));
        Send(Scene.Server, EnemyEvents.Ghost, ghost, 1, new Vector3(20, 0, 0));
        // The ghost must haunt player 1 without chasing until ChangeOwnershipOfEnemy(1) hands it
        // to the local client. Only then must it stare from the sent spot and chase, counting as
        // outside because that spot is at y = 0.
        Steps(2);
        Assert.Same(Player(1), ghost.hauntingPlayer);
        Assert.False(ghost.chasing);
        ghost.ChangeOwnershipOfEnemy(1);
        Steps(1);
        Assert.True(ghost.hauntingLocalPlayer && ghost.staringInHaunt && ghost.chasing && ghost.isOutside);
        Assert.Equal(new Vector3(20, 0, 0), ghost.stareFrom);
    }
}
