using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace CyriBex.Crafting
{
    /// <summary>Keeps a fuel-driven method's every read behind one helper. Refuses any shape it does
    /// not recognise, so an engine change costs the reads it used to rewrite instead of rewriting
    /// something else.</summary>
    public static class FuelReadRewrite
    {
        /// <summary>Turns every call to the read into a call to the helper, pushing the first argument
        /// ahead of it when asked; a body whose shape does not fit is returned unchanged.</summary>
        public static List<CodeInstruction> Turn(
            IEnumerable<CodeInstruction> instructions,
            MethodBase original,
            Type owner,
            Type[] arguments,
            MethodInfo read,
            int reads,
            MethodInfo helper,
            bool passArgument,
            Action<string> warn)
        {
            List<CodeInstruction> body = new List<CodeInstruction>(instructions);
            string mismatch = Mismatch(body, original, owner, arguments, read, reads, helper, passArgument);
            // On any mismatch the body is warned about and returned unchanged, so no read is
            // rewritten.
            if (mismatch != null) { warn?.Invoke(mismatch); return body; }

            // One extra slot per read when the argument is pushed.
            List<CodeInstruction> rewritten = new List<CodeInstruction>(body.Count + (passArgument ? reads : 0));
            foreach (CodeInstruction instruction in body)
            {
                if (!instruction.Calls(read)) { rewritten.Add(instruction); continue; }
                // Copying the instruction keeps its labels and blocks. The opcode becomes Call
                // because the helper is static, even if the read used callvirt.
                CodeInstruction turned = new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = helper };
                if (passArgument)
                {
                    // In an instance method arg 1 is the first real argument. Labels and blocks
                    // move onto the push so jumps and exception blocks start before the argument
                    // is loaded, not between it and the call.
                    CodeInstruction push = new CodeInstruction(OpCodes.Ldarg_1);
                    push.labels.AddRange(turned.labels);
                    push.blocks.AddRange(turned.blocks);
                    turned.labels.Clear();
                    turned.blocks.Clear();
                    rewritten.Add(push);
                }
                rewritten.Add(turned);
            }
            return rewritten;
        }

        // Names the first way the method fails to fit the rewrite, or returns null when it fits.
        public static string Mismatch(
            List<CodeInstruction> body, MethodBase original, Type owner, Type[] arguments,
            MethodInfo read, int reads, MethodInfo helper, bool passArgument)
        {
            if (read == null || helper == null) { return "the fuel read or its helper was not found"; }
            if (original == null) { return "the method is unknown"; }
            if (original.IsStatic || original.DeclaringType != owner)
            {
                return original.Name + " is not an instance method of " + owner.Name;
            }
            ParameterInfo[] parameters = original.GetParameters();
            if (parameters.Length != arguments.Length)
            {
                return original.Name + " takes " + parameters.Length + " arguments, not " + arguments.Length;
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType != arguments[i])
                {
                    return original.Name + " argument " + (i + 1) + " is " + parameters[i].ParameterType.Name
                        + ", not " + arguments[i].Name;
                }
            }
            ParameterInfo[] helperParameters = helper.GetParameters();
            // && binds tighter than ||, so the return type is compared whether or not an argument
            // is passed.
            if (!helper.IsStatic || helperParameters.Length != (passArgument ? 2 : 1)
                || helperParameters[0].ParameterType != owner
                || (passArgument && (arguments.Length == 0 || helperParameters[1].ParameterType != arguments[0])
                    || helper.ReturnType != read.ReturnType))
            {
                return "the helper for " + original.Name + " does not fit it";
            }
            int seen = 0;
            foreach (CodeInstruction instruction in body) { if (instruction.Calls(read)) { seen++; } }
            // The count must match exactly, so a body with a read added or removed is refused.
            if (seen != reads) { return original.Name + " reads its fuel " + seen + " times, not " + reads; }
            return null;
        }
    }
}
