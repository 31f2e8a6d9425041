/*
 * Install adds Harmony postfixes to StartOfRound.ShipLeaveAutomatically and StartGame, looked up
 * by name through AccessTools. A method that is not found is logged and skipped, so the other
 * patch still goes in. The postfixes forward to CorpseMusicController.Instance and do nothing
 * before it exists.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TORLEMEX.DieForTheMusic.CorpseMusic
{
    /// <summary>Sees the wipe (the ship leaving with every player dead) and the start of a new round.</summary>
    internal static class WipeFlightPatch
    {
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            Postfix(harmony, log, nameof(StartOfRound.ShipLeaveAutomatically), nameof(AfterShipLeaves));
            Postfix(harmony, log, nameof(StartOfRound.StartGame), nameof(AfterNewRound));
        }

        private static void Postfix(Harmony harmony, ManualLogSource log, string target, string postfix)
        {
            MethodInfo method = AccessTools.Method(typeof(StartOfRound), target);
            if (method == null)
            {
                log.LogError("[WipePatch] StartOfRound." + target + " not found; not patched.");
                return;
            }
            // Harmony finds the private postfix by name and fills __instance with the patched
            // StartOfRound by parameter name.
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(WipeFlightPatch), postfix));
            log.LogInfo("[WipePatch] Patched StartOfRound." + target + ".");
        }

        private static void AfterShipLeaves(StartOfRound __instance)
        {
            CorpseMusicController controller = CorpseMusicController.Instance;
            // Runs after ShipLeaveAutomatically and starts music only if every player is dead at
            // that point.
            if (__instance.allPlayersDead && controller != null) controller.BeginSession("the whole crew died and the ship left", false);
        }

        private static void AfterNewRound()
        {
            CorpseMusicController controller = CorpseMusicController.Instance;
            if (controller != null) controller.OnNewRound();
        }
    }
}
