// Stand-in for the game's enemies: the base class, each enemy class the plug-in names, and the
// state that the plug-in reads or changes on them. Written from the plug-in's calls.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public sealed class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int MaxCount = 1;
    public bool useNumberSpawnedFalloff;
    public bool isOutsideEnemy;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead, isOutside;

    // The game's own rule: an enemy is outside when its type is an outside enemy.
    public virtual void Start() => SetEnemyOutside(enemyType.isOutsideEnemy);

    public virtual void Update() { }

    public void SetEnemyOutside(bool outside = false) => isOutside = outside;

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => NetworkObject.ChangeOwnership(newOwnerClientId);

    public virtual void OnCollideWithPlayer(Collider other) { }
}

// Enemies whose hit deals damage to the player they touch.
public abstract class HittingEnemyAI : EnemyAI
{
    public int hitDamage;

    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player != null && !isEnemyDead) player.DamagePlayer(hitDamage);
    }
}

public sealed class PufferAI : HittingEnemyAI
{
    public override void OnCollideWithPlayer(Collider other) => base.OnCollideWithPlayer(other);
}

public sealed class HoarderBugAI : HittingEnemyAI
{
    public override void OnCollideWithPlayer(Collider other) => base.OnCollideWithPlayer(other);
}

public sealed class BaboonBirdAI : HittingEnemyAI
{
    public override void OnCollideWithPlayer(Collider other) => base.OnCollideWithPlayer(other);
}

public sealed class ClaySurgeonAI : EnemyAI { }
public sealed class CaveDwellerAI : EnemyAI { }
public sealed class PumaAI : EnemyAI { }
public sealed class FlowerSnakeEnemy : EnemyAI { }
public sealed class ButlerBeesEnemyAI : EnemyAI { }
public sealed class SpringManAI : EnemyAI { }
public sealed class SandSpiderAI : EnemyAI { }
public sealed class BlobAI : EnemyAI { }
public sealed class CentipedeAI : EnemyAI { }
public sealed class StingrayAI : EnemyAI { }
public sealed class FlowermanAI : EnemyAI { }
public sealed class NutcrackerEnemyAI : EnemyAI { }
public sealed class CrawlerAI : EnemyAI { }
public sealed class ButlerEnemyAI : EnemyAI { }
public sealed class MaskedPlayerEnemy : EnemyAI { }
public sealed class GiantKiwiAI : EnemyAI { }
public sealed class RedLocustBees : EnemyAI { }

public sealed class JesterAI : EnemyAI
{
    public int playersInside;
    public float crankTimer = 10f;

    // Winds up while any living player is inside the factory.
    public override void Update()
    {
        playersInside = 0;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory) playersInside++;
        if (playersInside > 0) crankTimer -= Time.deltaTime;
    }
}

public sealed class PlayerInfection
{
    public bool infected;
    public float infectionMeter, burstMeter;
}

public sealed class CadaverGrowthAI : EnemyAI
{
    public PlayerInfection[] playerInfections = [new(), new(), new(), new()];
    public int curesSent;

    public void CurePlayer(int playerId) => playerInfections[playerId] = new PlayerInfection();

    // Tells every machine to cure the player; here all of them share this object.
    public void CurePlayerRpc(int playerId)
    {
        curesSent++;
        CurePlayer(playerId);
    }
}

public sealed class CadaverBloomAI : EnemyAI
{
    public bool hasBurst;
    public PlayerControllerB burstTarget;

    public void BurstForth(PlayerControllerB player, bool targetFound, Vector3 position, Vector3 rotation)
    {
        hasBurst = true;
        burstTarget = player;
        transform.position = position;
        transform.eulerAngles = rotation;
    }
}

public sealed class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
    public bool hauntingLocalPlayer, staringInHaunt, disappearingFromStare, chasing;
    public Vector3 stareFrom;
    public Coroutine disappearOnDelayCoroutine, switchHauntedPlayerCoroutine;
    public AudioSource heartbeatMusic, creatureSFX;
    // Set only by the plug-in, through reflection.
#pragma warning disable CS0169
    private bool switchedHauntingPlayer;
#pragma warning restore CS0169

    void Awake()
    {
        heartbeatMusic = gameObject.AddComponent<AudioSource>();
        creatureSFX = gameObject.AddComponent<AudioSource>();
    }

    public void StopChasing() => chasing = false;

    public void SetHauntStarePosition(Vector3 newPosition, float delay)
    {
        stareFrom = newPosition;
        transform.position = newPosition;
        staringInHaunt = true;
    }

    public void BeginChasing() => chasing = true;
}
