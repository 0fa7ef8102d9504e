// Stand-in for HarmonyX members: PatchAll(Type) with multi-target patch methods, and UnpatchSelf, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    // Extension members the module calls on Harmony; C# picks them because Lib.Harmony has no such instance members.
    public static class HarmonyXCompat
    {
        // Patches one class. A class whose methods each name at most one target goes to Lib.Harmony's class
        // processor; a class with a method naming several complete targets has every (method, target) pair patched.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (type == null) throw new ArgumentNullException(nameof(type));
            HarmonyMethod classInfo = ClassInfo(type);
            List<MethodInfo> methods = AccessTools.GetDeclaredMethods(type);
            if (!methods.Any(m => Targets(m, classInfo).Count > 1))
            {
                harmony.CreateClassProcessor(type).Patch();
                return;
            }
            foreach (MethodInfo method in methods)
            {
                List<HarmonyMethod> targets = Targets(method, classInfo);
                if (targets.Count == 0) continue;
                string kind = Kind(method);
                if (kind == null) continue;
                foreach (HarmonyMethod target in targets)
                {
                    MethodBase original = AccessTools.DeclaredMethod(target.declaringType, target.methodName, target.argumentTypes);
                    if (original == null)
                        throw new MissingMethodException("Patch target " + target.declaringType.FullName + "." + target.methodName + " not found for " + type.FullName + "." + method.Name);
                    var patch = new HarmonyMethod(method);
                    harmony.Patch(original,
                        prefix: kind == "Prefix" ? patch : null,
                        postfix: kind == "Postfix" ? patch : null,
                        transpiler: kind == "Transpiler" ? patch : null,
                        finalizer: kind == "Finalizer" ? patch : null);
                }
            }
        }

        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        private static HarmonyMethod ClassInfo(Type type)
        {
            var info = new HarmonyMethod();
            foreach (HarmonyPatch attr in type.GetCustomAttributes(typeof(HarmonyPatch), true).Cast<HarmonyPatch>())
            {
                if (attr.info.declaringType != null) info.declaringType = attr.info.declaringType;
                if (attr.info.methodName != null) info.methodName = attr.info.methodName;
                if (attr.info.argumentTypes != null) info.argumentTypes = attr.info.argumentTypes;
            }
            return info;
        }

        // Complete targets named on the method, each completed from the class-level attribute.
        private static List<HarmonyMethod> Targets(MethodInfo method, HarmonyMethod classInfo)
        {
            var list = new List<HarmonyMethod>();
            foreach (HarmonyPatch attr in method.GetCustomAttributes(typeof(HarmonyPatch), true).Cast<HarmonyPatch>())
            {
                HarmonyMethod info = attr.info;
                if (info.methodType != null && info.methodType != MethodType.Normal) continue;
                Type declaring = info.declaringType ?? classInfo.declaringType;
                string name = info.methodName ?? classInfo.methodName;
                Type[] args = info.argumentTypes ?? (info.methodName == null ? classInfo.argumentTypes : null);
                if (declaring != null && name != null)
                    list.Add(new HarmonyMethod { declaringType = declaring, methodName = name, argumentTypes = args });
            }
            if (list.Count == 0 && classInfo.declaringType != null && classInfo.methodName != null && Kind(method) != null)
                list.Add(classInfo);
            return list;
        }

        private static string Kind(MethodInfo method)
        {
            if (method.IsDefined(typeof(HarmonyPrefix), true)) return "Prefix";
            if (method.IsDefined(typeof(HarmonyPostfix), true)) return "Postfix";
            if (method.IsDefined(typeof(HarmonyTranspiler), true)) return "Transpiler";
            if (method.IsDefined(typeof(HarmonyFinalizer), true)) return "Finalizer";
            return method.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer" ? method.Name : null;
        }
    }
}
