using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace SelnoRa.Framework
{
    /// <summary>
    /// Renders XML documents through XSL style sheets.
    /// </summary>
    public static class XslTransformer
    {
        /// <summary>
        /// Apply a style sheet to a document and write the result to a file. If the
        /// file cannot be written a numbered file name is tried instead.
        /// </summary>
        /// <param name="inputDoc">Input XSLT script for the report</param>
        /// <param name="xslFile">File path for XSL</param>
        /// <param name="outputFile">Output file path</param>
        public static void Transform(XmlDocument inputDoc, string xslFile, ref string outputFile)
        {
            if (!File.Exists(xslFile))
            {
                throw new FileNotFoundException("Cannot locate style sheet: " + xslFile);
            }

            // Passing true enables debugging for the compiled style sheet.
            XslCompiledTransform xslTransform = new XslCompiledTransform(true);
            using (XmlReader xmlReader = XmlReader.Create(xslFile))
            {
                xslTransform.Load(xmlReader);
            }

            // The XmlWriter takes the encoding, indenting and method set by the style sheet's
            // xsl:output element.
            XmlWriterSettings settings = xslTransform.OutputSettings.Clone();

            string ext = Path.GetExtension(outputFile);
            string pathNoExt = Path.Combine(Path.GetDirectoryName(outputFile), Path.GetFileNameWithoutExtension(outputFile));
            int maxRetries = 100;
            int count = 0;
            int retries = 0;
            while (true)
            {
                try
                {
                    // The first attempt uses the requested name. Later attempts insert a number
                    // before the extension, so "report.html" becomes "report1.html".
                    if (count != 0)
                    {
                        outputFile = pathNoExt + count.ToString() + ext;
                    }
                    using (XmlWriter writer = XmlWriter.Create(outputFile, settings))
                    {
                        xslTransform.Transform(inputDoc, writer);
                    }
                }
                catch (IOException)
                {
                    // Any IOException, for example a file held open by a viewer, moves on to the
                    // next numbered name.
                    count++;
                    if (retries == maxRetries)
                    {
                        // Gives up after 101 attempts. The ref parameter then holds the last name
                        // tried, and on success it holds the name actually written.
                        throw new IOException(string.Format("Unable to write to output file {0} after {1} tries.", outputFile, retries));
                    }
                    retries++;
                    continue;
                }
                break;
            }
        }
    }
}
