/*
 * Simple XML text writer over a TextWriter: every Append writes immediately. Callers build
 * documents by calling the header, start tag, text and end tag methods in order themselves, as
 * nothing checks nesting. Names are written unescaped, while attribute values and text go through
 * AppendCData.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Valnovo.Util.Xml
{
    public class XmlWriter
    {
        private readonly TextWriter _writer;
        private readonly string _encoding;

        /// <summary>
        /// The encoding string is only written into the declaration by AppendXmlHeader; the file's
        /// bytes come from FileInfo.CreateText, which writes UTF-8.
        /// </summary>
        public XmlWriter(FileInfo file, string encoding)
        {
            _writer = file.CreateText();
            _encoding = encoding;
        }

        /// <summary>
        /// Output to a StringBuilder is labelled UTF-8 in any header.
        /// </summary>
        public XmlWriter(StringBuilder buffer)
        {
            _writer = new StringWriter(buffer);
            _encoding = "UTF-8";
        }

        private XmlWriter Append(object o)
        {
            _writer.Write(o);
            return this;
        }

        /// <summary>
        /// The version and encoding are always written from this writer, so attributes with those
        /// names are skipped; the others follow in single quotes.
        /// </summary>
        public XmlWriter AppendXmlHeader(params Attribute[] attributes)
        {
            Append("<?xml version='1.0' encoding='").Append(_encoding).Append("'");
            foreach (Attribute attribute in attributes)
            {
                if (!attribute.Name.Equals("version") && !attribute.Name.Equals("encoding"))
                {
                    Append(' ').Append(attribute.Name).Append("='");
                    AppendCData(attribute.Value)
                            .Append('\'');
                }
            }
            Append("?>");
            return this;
        }

        public void Flush()
        {
            _writer.Flush();
        }

        /// <summary>
        /// Closes the underlying writer; with the file constructor, this releases the file.
        /// </summary>
        public void Close()
        {
            _writer.Close();
        }

        public XmlWriter AppendStartTag(string name, List<Attribute> attributes)
        {
            Append("<").Append(name);
            foreach (Attribute attribute in attributes)
            {
                Append(' ').Append(attribute.Name).Append("=\"");
                AppendCData(attribute.Value).Append('"');
            }
            Append(">");
            return this;
        }

        /// <summary>
        /// Replaces &lt;, &gt;, &amp;, ' and " with entity references, so a&lt;b &amp; "c" is
        /// written as a&amp;lt;b &amp;amp; &amp;quot;c&amp;quot;. A null string throws
        /// NullReferenceException.
        /// </summary>
        public XmlWriter AppendCData(string cdata)
        {
            for (int i = 0, n = cdata.Length; i < n; i++)
            {
                char c = cdata[i];
                switch (c)
                {
                    case '<':
                        Append("&lt;");
                        break;
                    case '>':
                        Append("&gt;");
                        break;
                    case '&':
                        Append("&amp;");
                        break;
                    case '\'':
                        Append("&apos;");
                        break;
                    case '"':
                        Append("&quot;");
                        break;
                    default:
                        Append(c);
                        break;
                }
            }
            return this;
        }

        public XmlWriter AppendEndTag(string name)
        {
            Append("</").Append(name).Append('>');
            return this;
        }
    }
}
