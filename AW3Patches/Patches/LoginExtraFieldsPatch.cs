using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System;
using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    /// <summary>
    /// The game login request (Martian.phpLogin.Login(), its WWWForm built in its
    /// compiler-generated MoveNext()) always carries asmHash + subVersion. They're inserted
    /// immediately after the "new WWWForm()" construction, before any other AddField sees it.
    /// </summary>
    [HarmonyPatch]
    internal static class LoginExtraFieldsPatch
    {
        /// <summary>
        /// Sent verbatim as the subVersion form field on every patched login.
        /// </summary>
        private const string SubVersion = VersionInfo.HardcodedSubVersion;

        private static MethodBase TargetMethod()
            // target the compiler-generated state machine's MoveNext(), not Login() itself -
            // Login() is an iterator, it just hands back the state machine and contains no body
            // to transpile directly
            => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(phpLogin), nameof(phpLogin.Login)));

        /// <summary>
        /// SHA256 of the loaded game assembly's file bytes, computed when the request is built.
        /// Every failure path returns "" rather than throwing, so the login still goes through.
        /// </summary>
        internal static string ComputeAsmHash()
        {
            try
            {
                // Reads the file on disk behind the loaded game assembly at request time, so the
                // hash reflects that file, not the in-memory code.
                byte[] assemblyBytes = File.ReadAllBytes(typeof(Game).Assembly.Location);
                using System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
                // Produces 64 lowercase hex characters, for example "a1b2…" with no dashes between
                // bytes.
                return BitConverter.ToString(sha256.ComputeHash(assemblyBytes)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("asmHash computation failed: " + ex.Message);
                // An empty string still gets added as asmHash, so the field is present even when
                // hashing fails.
                return "";
            }
        }

        /// <summary>
        /// Must cover every store form the compiler may emit for the form local, short or long.
        /// Anything not listed here is not treated as the store.
        /// </summary>
        private static bool IsStloc(OpCode opcode)
            => opcode == OpCodes.Stloc_0 || opcode == OpCodes.Stloc_1 || opcode == OpCodes.Stloc_2
               || opcode == OpCodes.Stloc_3 || opcode == OpCodes.Stloc_S || opcode == OpCodes.Stloc;

        /// <summary>
        /// Works out which local slot a Stloc*/Stloc instruction writes to, regardless of
        /// whether it uses an implicit opcode (Stloc_0..3) or an explicit Stloc_S/Stloc with
        /// an operand - mirrors exactly what IsStloc() already decided is a store at all, so
        /// any opcode it accepts MUST have a matching branch here.
        /// </summary>
        private static int GetLocalIndex(CodeInstruction storeInstruction)
        {
            if (storeInstruction.opcode == OpCodes.Stloc_0) return 0;
            if (storeInstruction.opcode == OpCodes.Stloc_1) return 1;
            if (storeInstruction.opcode == OpCodes.Stloc_2) return 2;
            if (storeInstruction.opcode == OpCodes.Stloc_3) return 3;

            // the operand may be a LocalVariableInfo, a LocalBuilder or a plain number
            if (storeInstruction.operand is LocalVariableInfo info)
            {
                return info.LocalIndex;
            }
            if (storeInstruction.operand is System.Reflection.Emit.LocalBuilder builder)
            {
                return builder.LocalIndex;
            }

            // Last resort for an operand given as a raw index, such as an int or byte.
            return Convert.ToInt32(storeInstruction.operand);
        }

        private static CodeInstruction LoadLocal(int index)
        {
            switch (index)
            {
                case 0: return new CodeInstruction(OpCodes.Ldloc_0);
                case 1: return new CodeInstruction(OpCodes.Ldloc_1);
                case 2: return new CodeInstruction(OpCodes.Ldloc_2);
                case 3: return new CodeInstruction(OpCodes.Ldloc_3);
                default:
                    // Ldloc_S takes a one-byte index, so slots up to 255 use it and larger slots
                    // fall back to the long Ldloc form.
                    return index <= byte.MaxValue
                        ? new CodeInstruction(OpCodes.Ldloc_S, (byte)index)
                        : new CodeInstruction(OpCodes.Ldloc, index);
            }
        }

        /// <summary>
        /// Patches only the first "newobj WWWForm(); stloc" pair found, then returns. Later forms
        /// in the same method are left alone.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

            ConstructorInfo wwwFormConstructor = AccessTools.Constructor(typeof(WWWForm), Type.EmptyTypes);
            MethodInfo addField = AccessTools.Method(typeof(WWWForm), nameof(WWWForm.AddField), new[] { typeof(string), typeof(string) });
            MethodInfo getAsmHash = AccessTools.Method(typeof(LoginExtraFieldsPatch), nameof(ComputeAsmHash));

            // Stops one short of the end because the store is read at i + 1.
            for (int i = 0; i < codes.Count - 1; i++)
            {
                // Matches only the parameterless constructor, by reference, against the resolved
                // ConstructorInfo.
                if (codes[i].opcode != OpCodes.Newobj || !ReferenceEquals(codes[i].operand, wwwFormConstructor))
                    continue;

                CodeInstruction next = codes[i + 1];
                // The new form must be stored straight into a local. If it is only kept on the
                // stack, this occurrence is skipped.
                if (!IsStloc(next.opcode))
                    continue;

                int localIndex = GetLocalIndex(next);

                // insert right after the Stloc, i.e. after "new WWWForm()" is stored,
                // before the first existing AddField sees the local
                List<CodeInstruction> inserted = new List<CodeInstruction>
                {
                    LoadLocal(localIndex),
                    new CodeInstruction(OpCodes.Ldstr, "asmHash"),
                    new CodeInstruction(OpCodes.Call, getAsmHash),
                    new CodeInstruction(OpCodes.Callvirt, addField),

                    LoadLocal(localIndex),
                    new CodeInstruction(OpCodes.Ldstr, "subVersion"),
                    new CodeInstruction(OpCodes.Ldstr, SubVersion),
                    new CodeInstruction(OpCodes.Callvirt, addField)
                };

                // At i + 2 the local already holds the form, and no instruction between
                // construction and store is disturbed.
                codes.InsertRange(i + 2, inserted);
                Plugin.Logger.LogInfo($"LoginExtraFieldsPatch: inserted asmHash + subVersion field additions after WWWForm construction (local index {localIndex}, subVersion={SubVersion})");
                return codes;
            }

            // loud failure, not a silent one: without this patch the login request
            // simply carries no asmHash/subVersion field at all and still logs in fine.
            Plugin.Logger.LogWarning("LoginExtraFieldsPatch: could not find 'new WWWForm()' pattern in Login() - asmHash/subVersion NOT added, login left unpatched");

            return codes;
        }
    }
}
