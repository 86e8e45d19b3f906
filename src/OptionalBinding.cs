/*
 * Looks up an optional keybinding plugin in the BepInEx plugin table and, if it is present, uses
 * reflection to construct and register a dedicated roll keybind. It then binds that keybind's
 * GetButtonState to a cached delegate. Down calls the delegate and reports false whenever none is
 * bound. Any failure, during registration or on a later read, clears the delegate, so the chord
 * input remains the way to roll.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace Timpanist
{
    internal static class OptionalBinding
    {
        /// <summary>
        /// Null means no dedicated binding, and Down then always reports false.
        /// </summary>
        static Func<InputBankTest, InputBankTest.ButtonState> read;
        internal static void Register()
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("pseudopulse.Rebindables", out info)) {
                Plugin.Log("Rebindables absent: hold primary + secondary for Grand Roll. Dedicated binding is optional."); return;
            }
            try {
                Assembly assembly = info.Instance.GetType().Assembly;
                Type modKeybind = assembly.GetType("Rebindables.ModKeybind", true); Type api = assembly.GetType("Rebindables.RebindAPI", true);
                ConstructorInfo constructor = null;
                foreach (ConstructorInfo candidate in modKeybind.GetConstructors()) {
                    ParameterInfo[] p = candidate.GetParameters();
                    // Takes the first constructor whose first four parameters are string, KeyCode,
                    // int and string. Any further parameters must have defaults, as checked below.
                    if (p.Length >= 4 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(KeyCode) && p[2].ParameterType == typeof(int) && p[3].ParameterType == typeof(string)) { constructor = candidate; break; }
                }
                if (constructor == null) throw new MissingMethodException(modKeybind.FullName, "supported constructor");
                ParameterInfo[] parameters = constructor.GetParameters(); object[] args = new object[parameters.Length];
                // The token matches the display string registered in Plugin, and KeyCode.None
                // leaves the binding without a default key.
                args[0] = "TIMPANIST_DEDICATED_ROLL"; args[1] = KeyCode.None; args[2] = -1; args[3] = "SecondarySkill";
                for (int i = 4; i < args.Length; i++) {
                    if (!parameters[i].HasDefaultValue) throw new MissingMethodException("Unsupported binding constructor");
                    args[i] = parameters[i].DefaultValue;
                }
                object keybind = constructor.Invoke(args);
                MethodInfo register = api.GetMethod("RegisterModKeybind", new[] { modKeybind });
                if (register == null) throw new MissingMethodException(api.FullName, "RegisterModKeybind");
                // The object returned by registration replaces the constructed one, and the
                // delegate is bound to that returned instance.
                keybind = register.Invoke(null, new[] { keybind });
                MethodInfo method = modKeybind.GetMethod("GetButtonState", new[] { typeof(InputBankTest) });
                // CreateDelegate throws if the method is missing or its signature differs, and the
                // catch below then clears the delegate.
                read = (Func<InputBankTest, InputBankTest.ButtonState>)Delegate.CreateDelegate(typeof(Func<InputBankTest, InputBankTest.ButtonState>), keybind, method);
                Plugin.Log("Optional Rebindables dedicated-roll integration registered.");
            } catch (Exception e) { read = null; Plugin.Log("Optional Rebindables unavailable: " + e.Message + ". Chord roll remains available."); }
        }
        internal static bool Down(RoR2.InputBankTest input)
        {
            if (read == null || !input) return false;
            try { return read(input).down; }
            catch (Exception e) { read = null; Plugin.Log("Optional dedicated binding disabled after input error: " + e.Message + ". Chord roll remains available."); return false; }
        }
    }
}
