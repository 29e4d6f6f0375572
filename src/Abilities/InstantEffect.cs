using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace BoplModKit.Abilities
{
    /// <summary>
    /// A custom instant ability built on InstantAbility: the invisibility prefab is stripped of its
    /// own effect, given a cooldown, and subclasses implement the effect itself.
    /// </summary>
    public abstract class InstantEffect : MonoBehaviour
    {
        public abstract void OnCast(int playerId);

        /// <summary>
        /// Precondition: the prefab has an InstantAbility, or the next lines throw. Replacing the
        /// enter event and clearing the invisibility flag and enter effect leaves OnCast, run from
        /// the patch below, as the only effect.
        /// </summary>
        internal static void BuildFromInvisibility<T>(GameObject prefab, float cooldown) where T : InstantEffect
        {
            Invisibility invis = prefab.GetComponent<Invisibility>();
            // DestroyImmediate removes the component now rather than at the end of the frame, so
            // copies made afterwards never carry it.
            if (invis != null) Object.DestroyImmediate(invis);
            InstantAbility ia = prefab.GetComponent<InstantAbility>();
            ia.funcOnEnter = new UnityEvent();
            ia.isInvisibilty = false;
            ia.EffectOnEnter = null;
            ia.SetCoolDown((Fix)cooldown);
            prefab.AddComponent<T>();
        }
    }

    [HarmonyPatch(typeof(InstantAbility), nameof(InstantAbility.EnterAbility))]
    internal static class InstantAbility_EnterAbility_Patch
    {
        /// <summary>
        /// This runs for every InstantAbility; only prefabs built by BuildFromInvisibility carry an
        /// InstantEffect.
        /// </summary>
        private static void Postfix(InstantAbility __instance)
        {
            InstantEffect effect = __instance.GetComponent<InstantEffect>();
            if (effect != null) effect.OnCast(__instance.GetPlayerId());
        }
    }

}
