/*
 * Rewrites the IL of two HackOff methods so that each DateTime.Now read becomes a DateTime.UtcNow
 * read. Both patch classes pass their instructions to one shared transpiler. The Start patch
 * targets its method by name. The step patch resolves the MoveNext of the state machine that
 * step() returns, because that is where the coroutine body lives. The transpiler yields
 * instructions lazily and logs how many it replaced once the whole stream has been consumed.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Martian;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Replaces every DateTime.Now getter call with DateTime.UtcNow, inside
    /// Martian.HackOff.Start() and Martian.HackOff.step.MoveNext().
    /// </summary>
    internal static class HackOffUtcNowTranspiler
    {
        private static readonly MethodInfo NowGetter = AccessTools.PropertyGetter(typeof(System.DateTime), nameof(System.DateTime.Now));
        private static readonly MethodInfo UtcNowGetter = AccessTools.PropertyGetter(typeof(System.DateTime), nameof(System.DateTime.UtcNow));

        internal static IEnumerable<CodeInstruction> ReplaceNowWithUtcNow(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Calls compares against the resolved getter MethodInfo, so only calls to the Now
                // getter are swapped and every other DateTime member passes through unchanged.
                if (instruction.Calls(NowGetter))
                {
                    // keep any labels/exception blocks pointing at the original instruction,
                    // so jumps into it land on the replacement instead of dangling.
                    CodeInstruction replacement = new CodeInstruction(OpCodes.Call, UtcNowGetter);
                    replacement.labels.AddRange(instruction.labels);
                    replacement.blocks.AddRange(instruction.blocks);
                    yield return replacement;
                    replaced++;
                    continue;
                }

                yield return instruction;
            }
            // This runs only after Harmony has enumerated every yielded instruction, so the count
            // covers the whole method; a count of 0 means no DateTime.Now call was found.
            Plugin.Logger.LogInfo($"HackOffUtcNowTranspiler: replaced {replaced} DateTime.Now call(s)");
        }
    }

    /// <summary>
    /// Covers Martian.HackOff.Start() itself.
    /// </summary>
    [HarmonyPatch(typeof(HackOff), "Start")]
    internal static class HackOffStartPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => HackOffUtcNowTranspiler.ReplaceNowWithUtcNow(instructions);
    }

    /// <summary>
    /// Covers Martian.HackOff.step.MoveNext() - the coroutine behind HackOff.step().
    /// </summary>
    [HarmonyPatch]
    internal static class HackOffStepPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(HackOff), "step"));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => HackOffUtcNowTranspiler.ReplaceNowWithUtcNow(instructions);
    }
}
