// Stand-in for the optional key-rebinding mod (namespace Rebindables) that OptionalBinding reaches by
// reflection: a plug-in, a mod keybind that mirrors a skill button, and the registration call.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace Rebindables
{
    [BepInPlugin("pseudopulse.Rebindables", "Rebindables", "1.0.0")]
    public sealed class RebindablesPlugin : BaseUnityPlugin { }

    public sealed class ModKeybind
    {
        public readonly string nameToken, mirroredSkill;
        public readonly KeyCode defaultKey;
        public readonly int category;
        public ModKeybind(string nameToken, KeyCode defaultKey, int category, string mirroredSkill)
        {
            this.nameToken = nameToken; this.defaultKey = defaultKey; this.category = category; this.mirroredSkill = mirroredSkill;
        }
        /// <summary>With no key of its own bound, the keybind reads the skill button it mirrors.</summary>
        public InputBankTest.ButtonState GetButtonState(InputBankTest input) =>
            mirroredSkill == "PrimarySkill" ? input.skill1 : mirroredSkill == "SecondarySkill" ? input.skill2 :
            mirroredSkill == "UtilitySkill" ? input.skill3 : mirroredSkill == "SpecialSkill" ? input.skill4 : default;
    }

    public static class RebindAPI
    {
        public static readonly List<ModKeybind> keybinds = new List<ModKeybind>();
        public static ModKeybind RegisterModKeybind(ModKeybind keybind) { keybinds.Add(keybind); return keybind; }
    }
}
