/*
 * Stand-in for the game's own classes that the plug-in uses: Sound, SemiFunc, GameDirector, the
 * player (PlayerAvatar, PlayerHealth), PostProcessing's vignette, the birthday balloon, and the
 * enemy (EnemyParent, Enemy, EnemyHealth, EnemyRigidbody, its navmesh agent and vision). Each
 * reports what the game would show or play. Only the members the plug-in, the other stand-ins and
 * the example call; the bomb thrower is in EnemyBombThrower.cs.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Stubs;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class Sound
{
    /// <summary>What the sound is; its clips are art, left out here.</summary>
    public string Name = "";

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) =>
        Engine.Show($"sound '{Name}' plays at {position}");
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>The layers a thrown object stops on.</summary>
    public static LayerMask LayerMaskGetShouldHits() =>
        LayerMask.GetMask("Default", "Player", "Enemy", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

    /// <summary>The enemy's place among the level's enemies, or -1 for none.</summary>
    public static int EnemyGetIndex(Enemy enemy) => enemy == null ? -1 : Enemy.Spawned.IndexOf(enemy);

    /// <summary>True for an RPC that the master sent, or any call in single-player.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info)
    {
        if (!IsMultiplayer() || info.Sender != null && info.Sender.IsMasterClient) return true;
        Engine.Show($"a master-only RPC from {info.Sender} is refused");
        return false;
    }

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isDisabled;
    public bool deadSet;
    /// <summary>True on the game of the person who plays this avatar.</summary>
    public bool isLocal;
    public PlayerHealth playerHealth;
    public PhotonView photonView;

    private void Awake() => GameDirector.instance.PlayerList.Add(this);
    private void OnDestroy() => GameDirector.instance.PlayerList.Remove(this);
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;

    /// <summary>Hurts this player on every game; enemyIndex says which enemy did it.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        if (SemiFunc.IsMultiplayer()) playerAvatar.photonView.RPC("HurtOtherRPC", RpcTarget.All, damage, enemyIndex);
        else HurtOtherRPC(damage, enemyIndex);
    }

    [PunRPC]
    private void HurtOtherRPC(int damage, int enemyIndex)
    {
        if (playerAvatar.deadSet) return;
        health = Math.Max(health - damage, 0);
        Engine.Show($"{name} takes {damage} damage from enemy {enemyIndex}, health {health}");
        if (health > 0) return;
        playerAvatar.deadSet = true;
        Engine.Show($"{name} dies");
    }
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    private bool _on;
    private float _until;

    private void Awake() => Instance = this;

    /// <summary>Tints the screen's edges; the tint lasts for the given time unless asked for again.</summary>
    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time,
        GameObject obj, int priority)
    {
        if (!_on) Engine.Show($"vignette {color} at intensity {intensity} on the screen, for {obj.name}");
        _on = true;
        _until = Time.time + time;
    }

    private void Update()
    {
        if (!_on || Time.time <= _until) return;
        _on = false;
        Engine.Show("vignette fades");
    }
}

public class BirthdayBoyBalloon : MonoBehaviour
{
    public bool popped;

    private void Update()
    {
        if (!popped) return;
        Engine.Show($"balloon {name} pops at {transform.position}");
        Destroy(gameObject);
    }
}

public enum EnemyState { None, Spawn, Roaming, Despawn }

public class Enemy : MonoBehaviour
{
    /// <summary>The level's enemies, in the order they came.</summary>
    internal static readonly List<Enemy> Spawned = new List<Enemy>();

    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public bool HasHealth = true;
    public Transform CenterTransform;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyVision Vision;
    public PhotonView PhotonView;
    public EnemyState CurrentState = EnemyState.Roaming;
    private float _stunTimer;

    public bool IsStunned() => _stunTimer > 0f;

    public void Stun(float seconds)
    {
        _stunTimer = seconds;
        Engine.Show($"{transform.root.name} is stunned for {seconds} s");
    }

    private void Awake() => Spawned.Add(this);
    private void OnDestroy() => Spawned.Remove(this);

    private void Update()
    {
        if (_stunTimer <= 0f) return;
        _stunTimer -= Time.deltaTime;
        if (_stunTimer <= 0f) Engine.Show($"{transform.root.name} is no longer stunned");
    }
}

public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool Spawned = true;

    /// <summary>Takes the enemy out of the level on every game.</summary>
    public void Despawn()
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("DespawnRPC", RpcTarget.All);
        else DespawnRPC();
    }

    [PunRPC]
    private void DespawnRPC()
    {
        Spawned = false;
        Enemy.gameObject.SetActive(false);
        Engine.Show($"{name} despawns");
    }
}

public class EnemyHealth : MonoBehaviour
{
    /// <summary>Full health.</summary>
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool deadImpulse;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    private void Awake() => healthCurrent = health;

    public void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
        deadImpulse = false;
    }

    public void Heal(int amount) => healthCurrent = Math.Min(healthCurrent + amount, health);

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent = Math.Max(healthCurrent - damage, 0);
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        Engine.Show($"{transform.root.name} dies");
        onDeath.Invoke();
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Enemy enemy;
}

public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
}

/// <summary>Walks the enemy over flat ground toward its destination and reports its speed to its rigidbody.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public Enemy enemy;
    public float speed = 2f;
    private bool _hasDestination;
    private Vector3 _destination;
    private float _stopTimer;

    public void SetDestination(Vector3 destination)
    {
        _destination = destination;
        _hasDestination = true;
    }

    public void ResetPath() => _hasDestination = false;

    /// <summary>Holds the enemy where it stands for the given seconds.</summary>
    public void Stop(float time) => _stopTimer = time;

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        Vector3 velocity = Vector3.zero;
        Vector3 toGo = _destination - transform.position;
        toGo.y = 0f;
        if (_stopTimer > 0f) _stopTimer -= Time.deltaTime;
        else if (_hasDestination && toGo.magnitude > 0.05f)
        {
            velocity = toGo.normalized * speed;
            transform.position += toGo.normalized * Math.Min(speed * Time.deltaTime, toGo.magnitude);
        }
        enemy.Rigidbody.rb.velocity = velocity;
    }
}
