// Stand-in plug-in (plug-ins are outside code that the host loads; none ships): a document
// converter that turns plain text into a one-page PDF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ExamplePlugins
{
    public class TextToPdfConverter
    {
        private int _fontSize = 11;

        public string GetVersion() => GetType().Assembly.GetName().Version.ToString();

        /// <summary>
        /// Settings: &lt;FontSize&gt;.
        /// </summary>
        public void OverrideConfig(XElement settings)
        {
            _fontSize = (int?) settings.Element("FontSize") ?? _fontSize;
        }

        public Task<byte[]> ConvertDocument(byte[] documentContent, string fileExtension)
        {
            if (!"txt".Equals(fileExtension?.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Only 'txt' documents are converted, not '{fileExtension}'.");
            }
            return Task.FromResult(Pdf(Encoding.UTF8.GetString(documentContent)));
        }

        /// <summary>
        /// An A4 page with the text's lines in Helvetica, as many as fit.
        /// </summary>
        private byte[] Pdf(string text)
        {
            var leading = _fontSize * 1.3;
            var lines = text.Replace("\r", "").Split('\n').Take((int) (760 / leading));
            var content = new StringBuilder($"BT /F1 {_fontSize} Tf {leading:0.#} TL 50 800 Td\n");
            foreach (var line in lines)
            {
                var printable = new string(line.Select(c => c < 32 || c > 126 ? '?' : c).ToArray());
                content.Append('(').Append(printable.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }
            content.Append("ET");

            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
