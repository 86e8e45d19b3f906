/*
 * Loads a skill icon PNG named by the lowercased id from the asset folder into a clamped, bilinear
 * texture and wraps it in a full-size sprite with a centred pivot.
 */
using System.IO;
using UnityEngine;

namespace Timpanist
{
    public static class SkillIcons
    {
        public static Sprite Load(string id)
        {
            string path = Presentation.AssetPath("icons/" + id.ToLowerInvariant() + ".png");
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2×2 placeholder to the image's real size. An unreadable image
            // throws, and a missing file fails in ReadAllBytes.
            if(!texture.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException("Timpanist skill icon: " + path);
            texture.name = "Timpanist_" + id; texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(texture, new Rect(0,0,texture.width,texture.height), new Vector2(.5f,.5f));
        }
    }
}
