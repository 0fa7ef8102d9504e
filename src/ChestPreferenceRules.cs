/*
 * Binds optional provider methods of one exact shape and keeps their failures from reaching
 * callers. Bind accepts only a public static method that takes one T and returns exactly TResult,
 * and throws MissingMethodException otherwise. Allowed denies when the provider throws, and Name
 * falls back.
 */
using System;
using System.Reflection;

namespace CyriBex.Crafting
{
    /// <summary>
    /// Bind or fail the exact optional API before storing it.
    /// </summary>
    public static class ChestPreferenceRules
    {
        public static Func<T, TResult> Bind<T, TResult>(Type provider, string method)
        {
            if (provider == null) return null;
            var found = provider.GetMethod(method,
                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(T) }, null);
            if (found == null || found.ReturnType != typeof(TResult))
                throw new MissingMethodException(provider.FullName, method);
            return (Func<T, TResult>)Delegate.CreateDelegate(
                typeof(Func<T, TResult>), found);
        }

        /// <summary>
        /// bool question, optional response, closed when it raises.
        /// </summary>
        public static bool Allowed<T>(T chest, Func<T, bool> provider,
            Func<T, bool> savedPreference)
        {
            try
            {
                // With both delegates null the call throws and is caught, so the answer is false.
                return (provider ?? savedPreference)(chest);
            }
            catch (Exception) { return false; }
        }

        public static string Name<T>(T chest, Func<T, string> provider,
            Func<T, string> fallback)
        {
            if (provider != null)
            {
                try { return provider(chest) ?? fallback(chest); }
                catch (Exception) { }
            }
            // The fallback runs outside the try, so its exceptions reach the caller.
            return fallback(chest);
        }
    }
}
