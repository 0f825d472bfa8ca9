/*
 * The content that the game and the mod's asset bundle would load: the witch (a bomb-thrower enemy
 * carrying WitchBehaviour with its serialized fields filled), a plain bomb thrower, the potion,
 * drinking potion, health pack and bat prefabs, the player and the balloon. Models are blank
 * placeholders. The prefabs lie under an inactive holder that outlives every scene, so they never
 * run themselves.
 */
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Witch;

namespace Example
{
    /// <summary>
    /// Builds each prefab once; only four are exposed, and the potion, drinking potion, health pack
    /// and bat are reachable only through the witch's WitchBehaviour fields.
    /// </summary>
    internal static class Prefabs
    {
        private static GameObject _holder;

        internal static GameObject WitchEnemy { get; private set; }
        internal static GameObject BombThrower { get; private set; }
        internal static GameObject Player { get; private set; }
        internal static GameObject Balloon { get; private set; }

        internal static void Load()
        {
            // Later calls return at once, keeping the first set of prefabs.
            if (_holder != null) return;
            _holder = new GameObject("Prefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);

            BombThrower = BombThrowerEnemy("BombThrower");
            // The witch is a complete bomb thrower of its own, with WitchBehaviour added on the
            // body beside Enemy and EnemyBombThrower, not on the root.
            WitchEnemy = BombThrowerEnemy("Witch");
            GameObject body = WitchEnemy.GetComponent<EnemyParent>().Enemy.gameObject;
            var witch = body.AddComponent<WitchBehaviour>();
            // Serialize finds fields by name, public or not; a name the class lacks makes GetField
            // return null and SetValue then throws NullReferenceException.
            Serialize(witch, "potionPrefab", Potion());
            // Origins are children of the body, so their offsets are in its local space: the throw
            // starts 1.5 up and 0.4 ahead of it.
            Serialize(witch, "throwOrigin", Make("ThrowOrigin", body.transform, new Vector3(0f, 1.5f, 0.4f)).transform);
            Serialize(witch, "healPotionPrefab", HealPotion());
            Serialize(witch, "healOrigin", Make("HealOrigin", body.transform, new Vector3(0.3f, 1.3f, 0.3f)).transform);
            Serialize(witch, "healthPackDrop", HealthPack());
            Serialize(witch, "batSwarmPrefab", Bat());
            Serialize(witch, "soundNotice", new Sound { Name = "witch notices" });
            Serialize(witch, "soundAmbient", new Sound { Name = "witch cackles" });
            Serialize(witch, "soundDeath", new Sound { Name = "witch death cry" });
            Serialize(witch, "soundDrink", new Sound { Name = "witch drinks" });
            Serialize(witch, "soundHurt", new Sound { Name = "witch hurt" });
            Serialize(witch, "soundThrow", new Sound { Name = "witch throws" });

            Player = Make("Player", null, Vector3.zero, "Player");
            var avatar = Player.AddComponent<PlayerAvatar>();
            avatar.playerHealth = Player.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            avatar.photonView = Player.AddComponent<PhotonView>();
            // A 1.8-tall collider centred at 0.9 runs from 0 to 1.8, so the player's position is
            // at its feet.
            Box(Player, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));

            Balloon = Make("Balloon", null, Vector3.zero);
            Balloon.AddComponent<BirthdayBoyBalloon>();
            // The grabbable part is a child on the PhysGrabObject layer, a 0.3-radius sphere 1.5
            // above the balloon's position.
            GameObject skin = Make("Skin", Balloon.transform, new Vector3(0f, 1.5f, 0f), "PhysGrabObject");
            skin.AddComponent<SphereCollider>().radius = 0.3f;
            Model(skin.transform);
        }

        /// <summary>Sets a serialized field the way the asset's data would.</summary>
        private static void Serialize(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// With no parent the object goes under the holder; SetParent with false keeps the local
        /// values, so localPosition is measured from the parent.
        /// </summary>
        private static GameObject Make(string name, Transform parent, Vector3 localPosition, string layer = "Default")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ?? _holder.transform, false);
            go.transform.localPosition = localPosition;
            go.layer = LayerMask.NameToLayer(layer);
            return go;
        }

        private static GameObject Model(Transform parent)
        {
            GameObject model = Make("Model", parent, Vector3.zero);
            // Each call makes its own material, so a colour set on one model's material leaves the
            // others alone; Watcher reads a potion's colour from it.
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Blank" };
            return model;
        }

        /// <summary>
        /// Also used by Game for the floor and walls; the centre is in the object's local space.
        /// </summary>
        internal static void Box(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        private static void Particles(Transform parent, string name, bool loop)
        {
            ParticleSystem.MainModule main = Make(name, parent, Vector3.zero).AddComponent<ParticleSystem>().main;
            main.loop = loop;
            main.duration = 1f;
            main.startLifetime = 0.8f;
        }

        /// <summary>
        /// The root holds EnemyParent and a PhotonView; the Enemy child holds the enemy's parts.
        /// References are set by hand, and Unity's Instantiate remaps references inside the copied
        /// hierarchy, so each clone's parts point at each other rather than at the prefab.
        /// </summary>
        private static GameObject BombThrowerEnemy(string name)
        {
            GameObject root = Make(name, null, Vector3.zero);
            var parent = root.AddComponent<EnemyParent>();
            root.AddComponent<PhotonView>();

            GameObject body = Make("Enemy", root.transform, Vector3.zero);
            var enemy = body.AddComponent<Enemy>();
            enemy.Health = body.AddComponent<EnemyHealth>();
            enemy.NavMeshAgent = body.AddComponent<EnemyNavMeshAgent>();
            enemy.NavMeshAgent.enemy = enemy;
            var thrower = body.AddComponent<EnemyBombThrower>();
            thrower.enemy = enemy;
            enemy.PhotonView = body.AddComponent<PhotonView>();
            body.AddComponent<PhotonTransformView>();

            GameObject rigidbody = Make("Rigidbody", body.transform, Vector3.zero, "Enemy");
            enemy.Rigidbody = rigidbody.AddComponent<EnemyRigidbody>();
            enemy.Rigidbody.enemy = enemy;
            enemy.Rigidbody.rb = rigidbody.AddComponent<Rigidbody>();
            enemy.Rigidbody.rb.isKinematic = true;
            // The hit box runs from 0 to 2 up, its bottom at the enemy's feet.
            Box(rigidbody, new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f));

            enemy.CenterTransform = Make("Center", body.transform, new Vector3(0f, 1f, 0f)).transform;
            // EnemyBombThrower casts its line-of-sight ray from these eyes, 1.6 up, to a point 1
            // above the player's position.
            GameObject eyes = Make("Vision", body.transform, new Vector3(0f, 1.6f, 0f));
            enemy.Vision = eyes.AddComponent<EnemyVision>();
            enemy.Vision.VisionTransform = eyes.transform;
            thrower.anim = Model(body.transform).AddComponent<EnemyBombThrowerAnim>();
            thrower.anim.soundFootstepBootLight = new Sound { Name = "boot footstep" };

            // Linked both ways: Game reaches the enemy through EnemyParent.Enemy, and the bomb
            // thrower's death handler despawns through Enemy.EnemyParent.
            parent.Enemy = enemy;
            enemy.EnemyParent = parent;
            return root;
        }

        private static GameObject Potion()
        {
            // Kinematic and without gravity, so physics neither pushes nor drops it.
            GameObject potion = Make("WitchPotion", null, Vector3.zero, "Ignore Raycast");
            var rb = potion.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            potion.AddComponent<SphereCollider>().radius = 0.1f;
            potion.AddComponent<WitchPotionProjectile>().breakSound = new Sound { Name = "potion breaks" };
            potion.AddComponent<PhotonView>();
            Model(potion.transform);
            Particles(potion.transform, "Splash", false);
            return potion;
        }

        private static GameObject HealPotion()
        {
            // Watcher recognises clones of this and of the health pack by their names,
            // "HealPotion(Clone)" and "HealthPack(Clone)", so renaming either prefab hides them
            // from it.
            GameObject potion = Make("HealPotion", null, Vector3.zero);
            Model(potion.transform);
            Particles(potion.transform, "HealSparkles", false);
            return potion;
        }

        private static GameObject HealthPack()
        {
            GameObject pack = Make("HealthPack", null, Vector3.zero, "PhysGrabObject");
            Box(pack, Vector3.zero, new Vector3(0.4f, 0.3f, 0.4f));
            pack.AddComponent<PhotonView>();
            Model(pack.transform);
            return pack;
        }

        private static GameObject Bat()
        {
            GameObject bat = Make("Bat", null, Vector3.zero);
            // Watcher counts any object with WitchBat as a bat, grouping them into one line per
            // frame.
            Serialize(bat.AddComponent<WitchBat>(), "soundAppear", new Sound { Name = "bat screeches" });
            Model(bat.transform).AddComponent<Animator>();
            return bat;
        }
    }
}
