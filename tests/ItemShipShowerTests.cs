/*
 * Checks items, day events, the ship's unlockables and build mode, and the shower, in rounds
 * stepped by PluginRound and StandIn.Engine. Items are copied from the scene's item list by name
 * and spawned on the network before use. The shower tests move a player's camera into or out of
 * the shower collider and toggle the shower between steps.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SolraTia.Tests;

public sealed class ItemShipShowerTests : PluginRound
{
    /// <summary>
    /// Single throws if the name is missing from the list or appears twice.
    /// </summary>
    private static T Item<T>(string name) where T : GrabbableObject
    {
        GameObject item = Object.Instantiate(StartOfRound.Instance.allItemsList.itemsList.Single(x => x.itemName == name).spawnPrefab, Vector3.zero, Quaternion.identity);
        item.GetComponent<NetworkObject>().Spawn();
        return item.GetComponent<T>();
    }

    [Fact]
    public void AnEasterEggExplodesOnAQuarterOfThrowsAndOtherGrenadesKeepTheGamesRoll()
    {
        StunGrenadeItem egg = Item<StunGrenadeItem>("Easter egg"), flashbang = Item<StunGrenadeItem>("Homemade flashbang");
        int eggs = 0, flashbangs = 0;
        // Across 1000 rolls, the egg (chanceToExplode 16 in the scene) must explode 210 to 290
        // times, a quarter give or take 40. The flashbang must explode on every roll.
        for (int i = 0; i < 1000; i++)
        {
            egg.SetExplodeOnThrowServerRpc();
            flashbang.SetExplodeOnThrowServerRpc();
            eggs += egg.explodeOnThrow ? 1 : 0;
            flashbangs += flashbang.explodeOnThrow ? 1 : 0;
        }
        Assert.InRange(eggs, 210, 290);
        Assert.Equal(1000, flashbangs);
    }

    /// <summary>
    /// Counts showers over seeds 0 to 1999. A negative meteorShowerAtTime means no shower, and any
    /// shower must fall between 0.05 and 0.8.
    /// </summary>
    private static int MeteorShowers()
    {
        int showers = 0;
        for (int seed = 0; seed < 2000; seed++)
        {
            StartOfRound.Instance.randomMapSeed = seed;
            TimeOfDay.Instance.DecideRandomDayEvents();
            if (TimeOfDay.Instance.meteorShowerAtTime >= 0) Assert.InRange(TimeOfDay.Instance.meteorShowerAtTime, 0.05f, 0.8f);
            showers += TimeOfDay.Instance.meteorShowerAtTime >= 0 ? 1 : 0;
        }
        return showers;
    }

    [Fact]
    public void MeteorShowersComeTenTimesAsOften()
    {
        // The order matters here, since _loader is destroyed only after the first count. The game
        // count must be 5 to 30 and patched 7 to 13 times that; a game count of 20 allows 140 to
        // 260.
        int patched = MeteorShowers();
        Object.Destroy(_loader);
        int game = MeteorShowers();
        Assert.InRange(game, 5, 30);
        Assert.InRange(patched, game * 7, game * 13);
    }

    [Fact]
    public void TheShotgunMisfireTimerRunsFiveTimesAsFast()
    {
        ShotgunItem shotgun = Item<ShotgunItem>("Shotgun");
        Engine.Step(1f);
        // Precision 3 compares after rounding to three decimals.
        Assert.Equal(25f, shotgun.misfireTimer, 3);
    }

    [Fact]
    public void TheShowerIsUnlockedInStorageAfterLoadAndResetButNotPutBackWhenAlreadyUnlocked()
    {
        UnlockableItem shower = StartOfRound.Instance.unlockablesList.unlockables.Single(x => x.unlockableName == "Shower");
        // The scene sets only the shower's name, so both flags must come from the load.
        Assert.True(shower.hasBeenUnlockedByPlayer && shower.inStorage);
        shower.inStorage = false;
        StartOfRound.Instance.LoadUnlockables();
        Assert.False(shower.inStorage);
        // ResetShip must restore the shower, but must not unlock the Television.
        StartOfRound.Instance.ResetShip();
        Assert.True(shower.hasBeenUnlockedByPlayer && shower.inStorage);
        Assert.False(StartOfRound.Instance.unlockablesList.unlockables.Single(x => x.unlockableName == "Television").hasBeenUnlockedByPlayer);
    }

    private static ShowerTrigger Shower => Object.FindObjectsOfType<ShowerTrigger>().Single();

    /// <summary>
    /// Moves the camera, not the body, either to the collider's center (5, 1.5, 2) or to (-20, 1.6,
    /// 0). The latter lies well outside the box, which spans x 4.25 to 5.75.
    /// </summary>
    private static void Stand(int player, bool inShower)
        => Player(player).gameplayCamera.transform.position = inShower ? Shower.showerCollider.bounds.center : new Vector3(-20, 1.6f, 0);

    [Fact]
    public void ARunningShowerCuresTheLocalPlayerStandingInIt()
    {
        CadaverGrowthAI growth = Spawn<CadaverGrowthAI>(new Vector3(0, -100, 0));
        growth.playerInfections[0].infected = true;
        // Standing in the shower before the first toggle turns it on must not cure. Neither must
        // standing outside it once it runs.
        Stand(0, true);
        Steps(2);
        Assert.True(growth.playerInfections[0].infected);
        Shower.ToggleShower();
        Stand(0, false);
        Steps(2);
        Assert.True(growth.playerInfections[0].infected);

        Stand(0, true);
        Steps(1);
        // The cure takes one step and is sent once; the next step must not send it again.
        Assert.Equal((false, 1), (growth.playerInfections[0].infected, growth.curesSent));
        Steps(1);
        Assert.Equal(1, growth.curesSent);
    }

    /// <summary>
    /// Never finishes, so the coroutine stays live until stopped; the test later expects it
    /// cleared.
    /// </summary>
    private static IEnumerator Pending() { while (true) yield return null; }

    [Fact]
    public void AHauntedPlayerInARunningShowerPassesTheGhostOnOnceAVisit()
    {
        Land("March");
        DressGirlAI ghost = Spawn<DressGirlAI>(new Vector3(0, -100, 0));
        ghost.hauntingPlayer = Player(0);
        ghost.chasing = true;
        ghost.disappearOnDelayCoroutine = ghost.StartCoroutine(Pending());
        Shower.ToggleShower();
        Stand(0, true);
        // With no node 6 to 40 units from the target, the ghost stays and the visit is not spent.
        Player(1).transform.position = new Vector3(500, 0, 0);
        Steps(1);
        Assert.Same(Player(0), ghost.hauntingPlayer);
        // From (-1, 0, 0), the radius-20 ring of outside nodes is 19 to 21 units away, within 6 to
        // 40. From (500, 0, 0), every node is about 450 or more away.
        Player(1).transform.position = new Vector3(-1, 0, 0);
        Steps(1);

        Assert.Same(Player(1), ghost.hauntingPlayer);
        Assert.Equal(1ul, ghost.NetworkObject.OwnerClientId);
        Assert.False(ghost.chasing || ghost.hauntingLocalPlayer);
        Assert.Null(ghost.disappearOnDelayCoroutine);
        var message = Assert.Single(Scene.Client.CustomMessagingManager.Unhandled);
        Assert.Equal(EnemyEvents.Ghost, message.Payload[0]);
        // The offsets follow Send's layout: 1 event byte, an 8-byte id and a 4-byte player, then
        // x, y and z at 4 bytes each.
        var node = new Vector3(System.BitConverter.ToSingle(message.Payload, 13), System.BitConverter.ToSingle(message.Payload, 17), System.BitConverter.ToSingle(message.Payload, 21));
        Assert.InRange((node - Player(1).transform.position).magnitude, 6f, 40f);

        ghost.hauntingPlayer = Player(0);
        // Within the same visit the ghost must stay. Turning the shower off and on starts a new
        // visit and passes it again.
        Steps(1);
        Assert.Same(Player(0), ghost.hauntingPlayer);
        Shower.ToggleShower();
        Steps(1);
        Shower.ToggleShower();
        Steps(1);
        Assert.Same(Player(1), ghost.hauntingPlayer);

        ghost.hauntingPlayer = Player(0);
        Stand(0, false);
        Steps(1);
        // Once player 1 is no longer controlled, player 0 is the only controlled player left, so
        // the ghost must stay with player 0.
        Player(1).isPlayerControlled = false;
        Stand(0, true);
        Steps(1);
        Assert.Same(Player(0), ghost.hauntingPlayer);
    }

    [Fact]
    public void FurnitureCanBePlacedOnABlockedSpotWithAGreenGhost()
    {
        ShipBuildModeManager build = Object.FindObjectsOfType<ShipBuildModeManager>().Single();
        // A blocked spot must still get the green material, and confirming must place exactly
        // once.
        build.placementBlocked = true;
        Steps(1);
        Assert.Same(build.ghostObjectGreen, build.ghostObjectMaterial);
        build.ConfirmBuildMode_performed();
        Assert.Single(build.placedAt);
    }
}
