/*
 * Exposes a plugin, located by assembly and type name, as an IDocumentConversionPlugin by
 * forwarding conversion calls to the base wrapper's InvokeAsync.
 */
namespace quatevio.Plugin.DocumentConversion
{
    using quatevio.Plugin.Internal;
    using System.Threading.Tasks;

    public class DocumentConversionPluginWrapper : AbstractPluginWrapper<IDocumentConversionPlugin>, IDocumentConversionPlugin
    {
        public DocumentConversionPluginWrapper(string assemblyName, string typeName) : base(assemblyName, typeName)
        {
        }

        public async Task<byte[]> ConvertDocument(byte[] documentContent, string fileExtension)
        {
            // The method name and both arguments go to InvokeAsync unchanged, and
            // ConfigureAwait(false) skips resuming on the caller's synchronization context.
            return await base.InvokeAsync<byte[]>(nameof(ConvertDocument), documentContent, fileExtension).ConfigureAwait(false);
        }
    }
}
