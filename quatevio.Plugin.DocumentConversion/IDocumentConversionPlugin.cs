/*
 * Contract for plugins that asynchronously convert document bytes, given their file extension,
 * into result bytes.
 */
namespace quatevio.Plugin.DocumentConversion
{
    using quatevio.Plugin.Internal;
    using System.Threading.Tasks;

    public interface IDocumentConversionPlugin : IPluginInternal
    {
        Task<byte[]> ConvertDocument(byte[] documentContent, string fileExtension);
    }
}
