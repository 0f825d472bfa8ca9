/*
 * The host's part of one game: it loads the plug-in the way BepInEx would, lays out a level from
 * commands and runs its frames, printing through the stand-ins one line an event and, after each
 * run, where things stand. In multiplayer the master hands each layout command to the joining game,
 * which lays out the same level (with the same view ids) and follows the master's frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Stubs;
using UnityEngine;
using Witch;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Example
{
    /// <summary>
    /// Owns the level's named objects and the view-id counter; master and joiner each build one and
    /// stay in step only while both execute the same layout commands in the same order.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// Only these commands are forwarded from the master; seed, hurt, stun and state act on the
        /// master alone, and run forwards a bare report request instead of itself.
        /// </summary>
        private static readonly string[] LayoutCommands = { "player", "move", "witch", "bomber", "balloon", "wall" };

        /// <summary>
        /// Keyed by each command's second word; reusing a name replaces the entry, leaving the
        /// older object in the scene but no longer reachable by name. The Watcher reads this same
        /// dictionary.
        /// </summary>
        private readonly Dictionary<string, GameObject> _named = new Dictionary<string, GameObject>();
        private readonly Watcher _watcher;
        /// <summary>
        /// Advances by one for each PhotonView in a spawned object, root first: "player" then
        /// "witch" gives the player id 1 and the witch's root and body ids 2 and 3; balloons and
        /// walls take none.
        /// </summary>
        private int _nextViewId = 1;

        /// <summary>Starts the game in the given folder, where BepInEx/config lies.</summary>
        public Game(string folder)
        {
            Engine.LoadScene();
            // Set before any plug-in is added, because BaseUnityPlugin's constructor reads
            // Paths.ConfigPath to place its .cfg file.
            Paths.GameRootPath = folder;
            var manager = new GameObject("BepInEx_Manager");
            // Every class in Witch.dll that derives from BaseUnityPlugin and carries BepInPlugin
            // becomes a component on the one manager object.
            foreach (Type type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Witch.dll")).GetTypes())
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(type);

            Prefabs.Load();
            // A 200 by 200 collider centred half a unit down, so its top face is the ground at
            // height 0.
            Prefabs.Box(new GameObject("Floor"), new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            new GameObject("GameDirector").AddComponent<GameDirector>();
            new GameObject("PostProcessing").AddComponent<PostProcessing>();
            _watcher = new Watcher(_named);
            Engine.FrameEnded += _watcher.Frame;
        }

        public void Dispose()
        {
            Engine.FrameEnded -= _watcher.Frame;
            // Removing a handler that Join never added does nothing, so Dispose suits every kind
            // of game.
            PhotonNetwork.EventReceived -= OnEvent;
            PhotonNetwork.Disconnect();
        }

        /// <summary>Hosts a room on the loopback port and waits for a second game to join.</summary>
        public void Host(int port) => PhotonNetwork.CreateRoom(port);

        /// <summary>Joins the room on the loopback port and follows the master until it leaves.</summary>
        public void Join(int port)
        {
            PhotonNetwork.EventReceived += OnEvent;
            PhotonNetwork.JoinRoom(port);
            PhotonNetwork.FollowMaster();
        }

        /// <summary>
        /// On the joiner each forwarded line arrives here; Execute does not forward it again
        /// because this game is not the master.
        /// </summary>
        private void OnEvent(object content)
        {
            var line = (string)content;
            if (line == "report") Report();
            else Execute(line);
        }

        public void RunScript(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null) Execute(line);
        }

        public GameObject this[string name] => _named[name];

        public void Execute(string line)
        {
            // Text after the first '#' is dropped and runs of spaces collapse: "move p1 1 0 2  #
            // step" gives move, p1, 1, 0, 2.
            string[] w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient && LayoutCommands.Contains(w[0]))
                PhotonNetwork.RaiseEvent(string.Join(' ', w));
            switch (w[0])
            {
                case "seed":
                    Random.InitState(int.Parse(w[1]));
                    break;
                case "player":
                    // A sixth word "joiner" marks the joining game's avatar, and isLocal is true
                    // where that mark matches this game's role: "player p2 0 0 5 joiner" is false
                    // on the master, true on the joiner, and in single-player only unmarked
                    // players are local.
                    bool joiners = w.Length > 5 && w[5] == "joiner";
                    Spawn(Prefabs.Player, w).GetComponent<PlayerAvatar>().isLocal = joiners == (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient);
                    break;
                case "witch":
                    Spawn(Prefabs.WitchEnemy, w);
                    break;
                case "bomber":
                    Spawn(Prefabs.BombThrower, w);
                    break;
                case "balloon":
                    Spawn(Prefabs.Balloon, w);
                    break;
                case "wall":
                    // Words: name, position x y z, then size x y z; the collider is centred on the
                    // wall's position.
                    var wall = new GameObject(w[1]);
                    wall.transform.position = At(w, 2);
                    Prefabs.Box(wall, Vector3.zero, At(w, 5));
                    _named[w[1]] = wall;
                    break;
                case "move":
                    _named[w[1]].transform.position = At(w, 2);
                    break;
                case "hurt":
                    EnemyNamed(w[1]).Health.Hurt(int.Parse(w[2]), Vector3.zero);
                    break;
                case "stun":
                    EnemyNamed(w[1]).Stun(Number(w[2]));
                    break;
                case "state":
                    // State names match EnemyState case-insensitively, so "despawn" works as well
                    // as "Despawn".
                    EnemyNamed(w[1]).CurrentState = Enum.Parse<EnemyState>(w[2], true);
                    break;
                case "run":
                    // After the run each game prints its own report: the master locally and,
                    // through the forwarded "report", the joiner in OnEvent.
                    Engine.Run(Number(w[1]));
                    Report();
                    if (SemiFunc.IsMultiplayer()) PhotonNetwork.RaiseEvent("report");
                    break;
                default:
                    Engine.Show($"unknown command: {line}");
                    break;
            }
        }

        /// <summary>
        /// Invariant culture makes "1.5" mean one and a half whatever the machine's locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads three consecutive words from index i as x, y and z; too few words throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static Vector3 At(string[] w, int i) => new Vector3(Number(w[i]), Number(w[i + 1]), Number(w[i + 2]));

        private Enemy EnemyNamed(string name) => _named[name].GetComponent<EnemyParent>().Enemy;

        private GameObject Spawn(GameObject prefab, string[] w)
        {
            GameObject go = Object.Instantiate(prefab, At(w, 2), Quaternion.identity);
            go.name = w[1];
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true)) view.ViewID = _nextViewId++;
            _named[w[1]] = go;
            return go;
        }

        /// <summary>Prints where each named thing stands.</summary>
        public void Report()
        {
            Engine.Show("where things stand:");
            foreach (var (name, go) in _named)
            {
                // Destroyed objects compare equal to null under Unity's equality, so they print as
                // gone rather than throwing.
                if (go == null)
                {
                    Engine.Show($"  {name}: gone");
                    continue;
                }
                EnemyParent parent = go.GetComponent<EnemyParent>();
                PlayerAvatar player = go.GetComponent<PlayerAvatar>();
                if (parent != null)
                {
                    Enemy enemy = parent.Enemy;
                    string kind = enemy.GetComponent<WitchBehaviour>() != null ? "witch" : "bomb thrower";
                    Engine.Show($"  {name}: {kind} at {enemy.transform.position}, facing {enemy.transform.rotation.eulerAngles.y:0}°, " +
                                $"health {enemy.Health.healthCurrent}/{enemy.Health.health}" +
                                (parent.Spawned ? "" : ", despawned") + (enemy.IsStunned() ? ", stunned" : "") +
                                (enemy.GetComponent<WitchEnemyPoisonDebuff>() != null ? ", poisoned" : ""));
                }
                else if (player != null)
                {
                    Engine.Show($"  {name}: player at {go.transform.position}, health {player.playerHealth.health}" +
                                (player.deadSet ? ", dead" : "") + (go.GetComponent<WitchPoisonDebuff>() != null ? ", poisoned" : ""));
                }
                else
                {
                    Engine.Show($"  {name}: {(go.GetComponent<BirthdayBoyBalloon>() != null ? "balloon" : "wall")} at {go.transform.position}");
                }
            }
        }
    }
}
