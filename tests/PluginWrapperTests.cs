using System.Linq;
using System.Text;
using System.Threading.Tasks;
using quatevio.Plugin.DocumentConversion;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A plug-in type that the wrapper loads from this test assembly.
    /// </summary>
    public class ExtensionTaggingPlugin
    {
        public Task<byte[]> ConvertDocument(byte[] documentContent, string fileExtension)
        {
            return Task.FromResult(Encoding.UTF8.GetBytes(fileExtension + ":").Concat(documentContent).ToArray());
        }
    }

    public class PluginWrapperTests
    {
        [Fact]
        public async Task WrapperHandsItsArgumentsToThePlugin()
        {
            var wrapper = new DocumentConversionPluginWrapper(typeof(ExtensionTaggingPlugin).Assembly.FullName, typeof(ExtensionTaggingPlugin).FullName);
            wrapper.Init();

            var converted = await wrapper.ConvertDocument(Encoding.UTF8.GetBytes("body"), "txt");

            Assert.Equal("txt:body", Encoding.UTF8.GetString(converted));
            Assert.Equal("N/A", wrapper.GetVersion());
        }
    }
}
