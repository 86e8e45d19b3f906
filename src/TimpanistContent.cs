/*
 * Supplies the mod's content pack to RoR2's content manager. Static loading sets the pack
 * identifier by reflection and lets Content.Build fill the pack, generation copies it into the
 * output, and finalizing only reports completion.
 */
using System.Collections;
using RoR2.ContentManagement;

namespace Timpanist
{
    public sealed class TimpanistContent : IContentPackProvider
    {
        readonly ContentPack pack = new ContentPack();
        public string identifier { get { return Plugin.Guid; } }
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            typeof(ContentPack).GetProperty("identifier").SetValue(pack, identifier, null);
            Content.Build(pack); args.ReportProgress(1f); yield break;
        }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // The copy relies on LoadStaticContentAsync having already filled the pack.
            ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break;
        }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }
}
