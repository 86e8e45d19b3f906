/*
 * When the diagnostics option is on, writes a JSON snapshot of the running game to the BepInEx
 * config folder. The snapshot holds a UTC timestamp, the SHA-256 of the core game assembly, the
 * application version and every loaded plugin as GUID@version. It also holds one row per item and
 * equipment, plus rows for key items and cursed book spells found by reflection. Each row's owner
 * comes from a linear search of the loaded content packs. Any exception is logged instead of
 * propagated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace Timpanist
{
    public static class RuntimeAudit
    {
        [Serializable] public sealed class Catalog
        {
            /// <summary>
            /// utc uses the round-trip "O" format. assemblySha256 is lowercase hex without dashes.
            /// </summary>
            public string utc, assemblySha256, build;
            public List<string> mods = new List<string>();
            public List<Row> definitions = new List<Row>();
            public string status = "Runtime exported; functional and display tests NOT RUN";
        }

        [Serializable] public sealed class Row
        {
            public string stableName, displayName, kind, tier, expansion;
            public bool hidden;
            /// <summary>
            /// availability, functional and visual are never assigned in this export, so every row
            /// keeps these defaults. Only owner is overwritten.
            /// </summary>
            public string availability = "Requires run/catalog classification";
            public string owner = "Unresolved: resolve content pack in audit";
            public string functional = "Not run", visual = "Not run";
        }

        /// <summary>
        /// The first pack in load order that holds the definition wins. Only items, equipment, key
        /// items and cursed book spells are searched. The cost is a full scan per call, so the
        /// export does rows × pack definitions comparisons.
        /// </summary>
        private static string Owner(UnityEngine.Object definition)
        {
            foreach(ReadOnlyContentPack pack in ContentManager.allLoadedContentPacks)
            {
                foreach(ItemDef item in pack.itemDefs)
                    if(item == definition) return pack.identifier;
                foreach(var x in pack.equipmentDefs)
                    if(x == definition) return pack.identifier;
                foreach(var x in pack.keyItemDefs)
                    if(x == definition) return pack.identifier;
                foreach(var x in pack.cursedBookSpellDefs)
                    if(x == definition) return pack.identifier;
            }
            return "Unresolved";
        }

        public static void ExportIfEnabled()
        {
            if(!Plugin.Diagnostics.Value) return;
            try
            {
                var catalog = new Catalog { utc = DateTime.UtcNow.ToString("O"), build = Application.version };
                using(var sha = SHA256.Create()) catalog.assemblySha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(typeof(CharacterBody).Assembly.Location))).Replace("-", "").ToLowerInvariant();
                foreach(BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    catalog.mods.Add(info.Metadata.GUID + "@" + info.Metadata.Version);
                foreach(ItemDef item in ItemCatalog.allItemDefs)
                    catalog.definitions.Add(new Row { stableName = item.name, displayName = Language.GetString(item.nameToken), kind = "item", tier = item.tier.ToString(), hidden = item.hidden, owner = Owner(item), expansion = item.requiredExpansion ? item.requiredExpansion.name : "base" });
                foreach(EquipmentIndex index in EquipmentCatalog.allEquipment)
                {
                    EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(index);
                    // An equipment whose passive buff is an elite buff is labelled "aspect".
                    // Equipment rows leave tier and hidden at their defaults.
                    catalog.definitions.Add(new Row { stableName = equipment.name, displayName = Language.GetString(equipment.nameToken), kind = equipment.passiveBuffDef && equipment.passiveBuffDef.isElite ? "aspect" : "equipment", owner = Owner(equipment), expansion = equipment.requiredExpansion ? equipment.requiredExpansion.name : "base" });
                }
                Assembly core = typeof(CharacterBody).Assembly;
                // Catalogs are looked up by name, so a type absent from this game build is simply
                // skipped.
                string[] sourceTypes = { "RoR2.KeyItemCatalog", "RoR2.CursedBookSpellCatalog" };
                foreach(string sourceType in sourceTypes)
                {
                    Type catalogType = core.GetType(sourceType);
                    if(catalogType == null) continue;
                    foreach(FieldInfo field in catalogType.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        // Only static array fields whose element type derives from
                        // ScriptableObject are read, via GetValue(null) on the static field.
                        if(!field.FieldType.IsArray || !typeof(ScriptableObject).IsAssignableFrom(field.FieldType.GetElementType())) continue;
                        if(!(field.GetValue(null) is Array values)) continue;
                        foreach(ScriptableObject value in values)
                        {
                            if(!value) continue;
                            bool exists = false;
                            // Rows are matched on catalog type name and object name, so an object
                            // listed in two arrays of the same catalog is added once.
                            foreach(Row row in catalog.definitions) if(row.kind == sourceType && row.stableName == value.name) exists = true;
                            if(!exists) catalog.definitions.Add(new Row { stableName = value.name, displayName = value.name, kind = sourceType, owner = Owner(value) });
                        }
                    }
                }
                // The file is overwritten on every export.
                string path = Path.Combine(Paths.ConfigPath, "TimpanistRuntimeCatalog.json");
                File.WriteAllText(path, JsonUtility.ToJson(catalog, true));
                Plugin.Log("Runtime catalog written: " + path + "; tests NOT RUN");
            }
            catch(Exception ex) { Plugin.Log("Catalog audit failed: " + ex); }
        }
    }
}
