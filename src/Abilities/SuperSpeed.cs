/*
 * Instant ability that grants the Speed status for the configured time, plays the dash sound and
 * logs the caster.
 */
using BoplFixedMath;
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    public class SuperSpeed : InstantEffect
    {
        public override void OnCast(int playerId)
        {
            StatusEffects.Apply(playerId, Effect.Speed, (Fix)Plugin.SpeedDuration.Value);
            AudioManager.Get().PlayInterruptable("dash");
            Plugin.Log.LogInfo($"Super Speed cast by player {playerId}");
        }
    }

}
