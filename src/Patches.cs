/*
 * Rewrites the game's Bed methods so that owner keys, the RPC name, the net view lookup, the
 * collider root and the attach point come from BedSides instead of fixed values. It also hooks bed
 * wake, piece destruction, alt-use unclaim, spawn point and hover text. The Expected table drives
 * two things: GameMatches, which counts each kind of site in the unpatched IL, and the
 * transpiler's target list. SiteOf classifies instructions for both. Plugin.Install applies these
 * patches only after GameMatches passes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DoubleBed;

internal static class Patches
{
    /// <summary>
    /// Distinct method names from Expected, so every method listed there is both checked and
    /// transpiled.
    /// </summary>
    static IEnumerable<string> Methods => Expected.Select(e => e.method).Distinct();

    static MethodInfo BedMethod(string name) => AccessTools.DeclaredMethod(typeof(Bed), name);

    /// <summary>
    /// For each targeted method and each site kind, compares the count SiteOf finds with the summed
    /// n in Expected. A kind with no row expects zero, so an unlisted site also fails: a "SetOwner"
    /// string inside GetOwner gives "Bed.GetOwner: RpcName found 1 times, 0 expected". The first
    /// mismatch ends the check.
    /// </summary>
    public static bool GameMatches(out string why)
    {
        foreach (string name in Methods)
        {
            MethodInfo method = BedMethod(name);
            if (method == null)
            {
                why = "no Bed." + name;
                return false;
            }
            List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(method);
            foreach (Site site in Sites)
            {
                int n = code.Count(ins => SiteOf(ins, name) == site);
                int expected = Expected.Where(e => e.method == name && e.site == site).Sum(e => e.n);
                if (n != expected)
                {
                    why = $"Bed.{name}: {site} found {n} times, {expected} expected";
                    return false;
                }
            }
        }
        why = null;
        return true;
    }

    /// <summary>
    /// Rows for the same method and site are summed; GetOwnerName expects two s_ownerName loads,
    /// and both get rerouted.
    /// </summary>
    static readonly (string method, Site site, int n)[] Expected =
    {
        (method: "Awake", site: Site.NetView, n: 1),
        (method: "Awake", site: Site.RpcName, n: 1),
        (method: "SetOwner", site: Site.RpcName, n: 1),
        (method: "RPC_SetOwner", site: Site.OwnerKey, n: 1),
        (method: "RPC_SetOwner", site: Site.OwnerNameKey, n: 1),
        (method: "GetOwner", site: Site.OwnerKey, n: 1),
        (method: "GetOwnerName", site: Site.OwnerNameKey, n: 2),
        (method: "Interact", site: Site.ColliderRoot, n: 1),
        (method: "Interact", site: Site.AttachPoint, n: 1),
    };

    /// <summary>
    /// Every kind except None, so ordinary instructions are never counted.
    /// </summary>
    static readonly Site[] Sites =
    {
        Site.OwnerKey, Site.OwnerNameKey, Site.RpcName, Site.NetView, Site.ColliderRoot, Site.AttachPoint,
    };

    enum Site
    {
        None,
        OwnerKey,
        OwnerNameKey,
        RpcName,
        NetView,
        ColliderRoot,
        AttachPoint,
    }

    /// <summary>
    /// ZDOVars key loads and the "SetOwner" string match in any method. The attach point, net view
    /// and collider root match only inside the method named, so the same instruction elsewhere in
    /// Bed stays untouched.
    /// </summary>
    static Site SiteOf(CodeInstruction ins, string method)
    {
        if (ins.opcode == OpCodes.Ldsfld && ins.operand is FieldInfo field && field.DeclaringType == typeof(ZDOVars))
        {
            if (field.Name == "s_owner") return Site.OwnerKey;
            if (field.Name == "s_ownerName") return Site.OwnerNameKey;
        }
        if (ins.opcode == OpCodes.Ldstr && ins.operand as string == "SetOwner")
            return Site.RpcName;
        if (method == "Interact" && ins.opcode == OpCodes.Ldfld && ins.operand is FieldInfo spawn
            && spawn.DeclaringType == typeof(Bed) && spawn.Name == "m_spawnPoint")
            return Site.AttachPoint;
        if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
            && ins.operand is MethodInfo target && target.DeclaringType == typeof(Component))
        {
            if (method == "Awake" && target.Name == "GetComponent"
                && target.IsGenericMethod && target.GetGenericArguments()[0] == typeof(ZNetView))
                return Site.NetView;
            if (method == "Interact" && target.Name == "get_gameObject")
                return Site.ColliderRoot;
        }
        return Site.None;
    }

    [HarmonyPatch]
    static class Bed_PerSide
    {
        static IEnumerable<MethodBase> TargetMethods() => Methods.Select(BedMethod);

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            foreach (CodeInstruction ins in instructions)
            {
                // Each site becomes a call into BedSides, which has to consume what the original
                // instruction consumed and push what it pushed. The key and name loads consumed
                // nothing, so ldarg_0 first pushes the Bed instance as the argument. The other
                // three already had the bed or component on the stack for the call to take.
                switch (SiteOf(ins, original.Name))
                {
                    case Site.OwnerKey: yield return Moved(ins, new CodeInstruction(OpCodes.Ldarg_0)); yield return Call("OwnerKey"); break;
                    case Site.OwnerNameKey: yield return Moved(ins, new CodeInstruction(OpCodes.Ldarg_0)); yield return Call("OwnerNameKey"); break;
                    case Site.RpcName: yield return Moved(ins, new CodeInstruction(OpCodes.Ldarg_0)); yield return Call("RpcName"); break;
                    case Site.NetView: yield return Moved(ins, Call("NetViewOf")); break;
                    case Site.ColliderRoot: yield return Moved(ins, Call("ColliderRoot")); break;
                    case Site.AttachPoint: yield return Moved(ins, Call("AttachPoint")); break;
                    default: yield return ins; break;
                }
            }
        }

        static CodeInstruction Call(string name) => new(OpCodes.Call, AccessTools.Method(typeof(BedSides), name));

        /// <summary>
        /// Carries the labels and exception block markers over, so branches and try or catch
        /// boundaries land on the replacement; in two-instruction swaps they go on ldarg_0, so a
        /// jump runs the whole pair.
        /// </summary>
        static CodeInstruction Moved(CodeInstruction from, CodeInstruction to)
        {
            to.labels.AddRange(from.labels);
            to.blocks.AddRange(from.blocks);
            return to;
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.Awake))]
    static class Bed_Awake
    {
        static void Postfix(Bed __instance)
        {
            BedSides.Wake(__instance);
            Blankets.Wake(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy), new[] { typeof(HitData), typeof(bool) })]
    static class WearNTear_Destroy
    {
        static void Prefix(WearNTear __instance)
        {
            // A prefix, so the piece is still intact; only the owner of its net view removes the
            // second side's spawn point, and only while a Game instance exists.
            Bed far = BedSides.SecondSide(__instance.gameObject);
            if (far != null && __instance.m_nview.IsOwner()
                && Game.instance != null)
                Game.instance.RemoveCustomSpawnPoint(far.GetSpawnPoint());
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    static class Bed_Interact
    {
        static bool Prefix(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result)
        {
            // Anything but a first alt use on the player's own dragon side goes on to the game's
            // Interact.
            if (!alt || repeat || !BedSides.IsMyDragonSide(__instance))
                return true;
            // Read before SetOwner clears the claim, since afterwards the bed would no longer be
            // current or owned.
            bool current = __instance.IsCurrent();
            Bed far = BedSides.OtherSide(__instance);
            bool both = current && BedSides.BothMine(__instance);
            __instance.SetOwner(0, "");
            // When both sides were the player's and this one was the spawn, the spawn moves to the
            // other side; when only this side, the custom spawn is removed.
            if (both && Game.instance != null)
                Game.instance.GetPlayerProfile().SetCustomSpawnPoint(far.m_spawnPoint.position);
            else if (current && Game.instance != null)
                Game.instance.RemoveCustomSpawnPoint(Game.instance.GetPlayerProfile().GetCustomSpawnPoint());
            human.Message(MessageHud.MessageType.Center, "Bed unclaimed");
            // Returning false skips the game's Interact.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.GetSpawnPoint))]
    static class Bed_GetSpawnPoint
    {
        static void Postfix(Bed __instance, ref Vector3 __result)
        {
            // The game's result is passed in so BedSides can keep or replace it.
            __result = BedSides.SpawnPoint(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
    static class Bed_GetHoverText
    {
        static void Postfix(Bed __instance, ref string __result)
        {
            if (!BedSides.IsMyDragonSide(__instance))
                return;
            // The gamepad combination is shown only for an active gamepad in non-classic mode;
            // Localize turns the $KEY tokens into bound keys, and "Unclaim" is appended
            // unlocalized.
            string key = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use"
                : "$KEY_AltPlace + $KEY_Use";
            __result += Localization.instance.Localize("\n[<color=yellow><b>" + key + "</b></color>] ") + "Unclaim";
        }
    }
}
