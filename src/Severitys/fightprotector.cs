using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace Schizophrenia.Severitys
{
    /// <summary>
    /// Keeps the player from taking damage while an NPC wave runs, through a
    /// Harmony prefix on Player_Health.TAKEDAMAGE.
    /// </summary>
    internal static class fightprotector
    {
        private static bool patched;
        private static bool active;

        public static void Initialize(HarmonyLib.Harmony harmony)
        {
            // Patching runs at most once. A null Harmony instance leaves the patch off, so
            // SetActive(true) keeps failing.
            if (patched || harmony == null)
            {
                return;
            }

            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(Player_Health), nameof(Player_Health.TAKEDAMAGE), new[] { typeof(float) }),
                    prefix: new HarmonyMethod(typeof(fightprotector), nameof(SkipDamageWhileActive)));
                patched = true;
            }
            catch (Exception)
            {
                patched = false;
            }
        }

        /// <summary>
        /// Switches the protection; asking to protect fails when the patch is
        /// not in place.
        /// </summary>
        public static bool SetActive(bool enable)
        {
            // Protection is never reported as on without the patch, so callers can refuse to start
            // an NPC wave.
            if (enable && !patched)
            {
                active = false;
                return false;
            }

            active = enable;
            return true;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original TAKEDAMAGE, so damage is dropped
        /// only while active is true.
        /// </summary>
        private static bool SkipDamageWhileActive()
        {
            return !active;
        }
    }
}
