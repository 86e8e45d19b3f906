/*
 * Holds the survivor's lore text and registers it under the TIMPANIST_LORE language token. It also
 * loads the survivor portrait texture from the asset folder once and caches it in a static field,
 * so later calls return the same texture. A failed load destroys the partly built texture and
 * rethrows, leaving the cache empty so the next call tries again.
 */
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace Timpanist
{
    public static class SurvivorIdentity
    {
        /// <summary>
        /// Paragraph breaks are embedded as \n\n inside the string.
        /// </summary>
        public const string Lore =
        "UES SAFE TRAVELS\nCargo Exception 04-117\n\n" +
        "The manifest listed two percussion instruments, one suit of protective equipment, and one passenger.\n\n" +
        "I counted two passengers.\n\n" +
        "The smaller one stood beside the loading ramp with a helmet under one arm. The larger one was eating the corner of the manifest. " +
        "Copper drums hung on either side of its saddle, polished everywhere a hand could reach. The armor had been repaired with fasteners that did not match.\n\n" +
        "I explained that we had no provision for livestock.\n\n" +
        "\"Neither did the last ship.\"\n\n" +
        "I asked what had happened to the last ship. The passenger took the paper out of the animal's mouth and smoothed it against a drumhead.\n\n" +
        "\"Where do you want us?\"\n\n" +
        "They were assigned an empty freight pen pending review. That evening, security requested a demonstration of the equipment. I attended because the damage, if any, would come out of my allocation.\n\n" +
        "One mallet rose. The blow was almost gentle.\n\n" +
        "The sound went through my boots. A rack of empty containers slid backward until its restraints caught. The security officer opened his mouth.\n\n" +
        "Then the restraints snapped.\n\n" +
        "The mallet was already resting on the drum.\n\n" +
        "Our visitor steadied the horse with a hand on its neck. It had not moved.\n\n" +
        "I amended the cargo classification. Before I left, I asked why they had brought the polished armor. There was nothing ceremonial about this assignment.\n\n" +
        "\"There might be, when we bring them home.\"\n\n" +
        "Additional requisition: feed, sixteen sacks.\nCharge to personnel.";
        /// <summary>
        /// This stays null until a load succeeds. Unity's bool check also treats a destroyed
        /// texture as absent, which causes a reload.
        /// </summary>
        static Texture2D portrait;
        public static void RegisterLanguage() => LanguageAPI.Add("TIMPANIST_LORE", Lore);
        public static Texture2D LoadPortrait()
        {
            if(portrait) return portrait;
            var texture = new Texture2D(2,2,TextureFormat.RGBA32,false);
            string path=Presentation.AssetPath("icons/survivor.png");
            try
            {
                // Both the file read and the image decode can throw here. Either failure reaches
                // the catch below.
                if(!texture.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException("Timpanist survivor portrait: "+path);
                texture.name="TimpanistSurvivorPortrait"; texture.filterMode=FilterMode.Bilinear; texture.wrapMode=TextureWrapMode.Clamp; portrait=texture; return portrait;
            }
            catch { Object.Destroy(texture); throw; }
        }
    }
}
