/*
 * Harmony prefixes that switch off parts of EnemyBombThrower whenever the same GameObject also
 * carries a WitchBehaviour, leaving every other bomb thrower untouched. Each prefix looks up
 * WitchBehaviour and returns true to let the original method run, or false to skip it. The points
 * intercepted are throwing, death, aiming rotation, backing away and the hurt reaction.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Witch
{
    // Suppress the BombThrower's built-in throwing states; the Witch performs its own
    // throw via WitchBehaviour.
    [HarmonyPatch(typeof(EnemyBombThrower), "UpdateState")]
    internal static class PatchBombThrowerNoThrow
    {
        private static bool Prefix(EnemyBombThrower __instance, EnemyBombThrower.State _state)
        {
            // Only the two throw states are blocked; any other state still goes through the
            // original UpdateState, so the rest of the state machine keeps running for a Witch.
            if ((_state == EnemyBombThrower.State.ThrowBomb || _state == EnemyBombThrower.State.ThrowBombMine)
                && __instance.GetComponent<WitchBehaviour>() != null)
            {
                return false;
            }
            return true;
        }
    }

    // The BombThrower's own OnDeath would spawn a bomb on despawn — unwanted for our
    // magical Witch. She plays her own death effects and despawns instead.
    [HarmonyPatch(typeof(EnemyBombThrower), "OnDeath")]
    internal static class PatchBombThrowerNoDeathBomb
    {
        private static bool Prefix(EnemyBombThrower __instance)
        {
            WitchBehaviour witch = __instance.GetComponent<WitchBehaviour>();
            if (witch == null) return true;

            // For a Witch the prefix returns false on every client, so the original OnDeath never
            // runs anywhere; only the master or a singleplayer game calls the Witch routines and
            // despawns her.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                witch.PlayVanishBats();
                witch.TryDropHealthPack();
                witch.PlayDeathSound();
                __instance.enemy.EnemyParent.Despawn();
            }

            return false;
        }
    }

    // Force the Witch to face her target while aiming — overrides the BombThrower's
    // own rotation logic so she aims during the cast.
    [HarmonyPatch(typeof(EnemyBombThrower), "RotationStateSet")]
    internal static class PatchWitchAimDuringWindup
    {
        private static bool Prefix(EnemyBombThrower __instance)
        {
            WitchBehaviour witch = __instance.GetComponent<WitchBehaviour>();
            if (witch == null || !witch.IsAiming) return true;
            witch.ForceFaceTarget(__instance);
            return false;
        }
    }

    // Disable the BombThrower's back-away logic while a Witch is winding up so she
    // doesn't sneak away mid-cast.
    [HarmonyPatch(typeof(EnemyBombThrower), "BackAwayLogic")]
    internal static class PatchWitchNoBackAwayDuringWindup
    {
        private static bool Prefix(EnemyBombThrower __instance)
        {
            WitchBehaviour witch = __instance.GetComponent<WitchBehaviour>();
            // True lets the original BackAwayLogic run; it is skipped only while a Witch reports
            // IsThrowWindup.
            return witch == null || !witch.IsThrowWindup;
        }
    }

    // Skip the BombThrower's hurt reaction when the Witch takes damage.
    [HarmonyPatch(typeof(EnemyBombThrower), "OnHurt")]
    internal static class PatchBombThrowerNoHurtSound
    {
        private static bool Prefix(EnemyBombThrower __instance)
        {
            if (__instance.GetComponent<WitchBehaviour>() == null) return true;
            // Unlike the death patch, this skips the original on every client and puts no
            // replacement effect in its place.
            return false;
        }
    }
}
