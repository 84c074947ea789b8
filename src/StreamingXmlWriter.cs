/*
 * Forwards writes to a System.Xml XmlWriter that it either receives or creates from a stream or
 * file path, and closes that writer in Close or Dispose. WriteStartElementWithAttributes opens an
 * element and writes a dictionary of attributes in one call, treating an xmlns key as the
 * element's namespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SelnoRa.Framework
{
    /// <summary>
    /// XmlWriter wrapper that requires no knowledge of write state (e.g. WriteStartAttribute is called)
    /// </summary>
    public class StreamingXmlWriter : IDisposable
    {
        private XmlWriter _xw;

        public StreamingXmlWriter(XmlWriter xw)
        {
            // The wrapper takes over the passed writer, since Close and Dispose close it.
            _xw = xw;
        }

        public StreamingXmlWriter(Stream stream)
            : this(XmlWriter.Create(stream))
        {
        }

        public StreamingXmlWriter(string xmlPath)
            : this(XmlWriter.Create(xmlPath))
        {
        }

        public void Close()
        {
            _xw.Close();
            // Nulling the field lets a later Dispose skip a second close. Any write method called
            // after Close fails on the null field.
            _xw = null;
        }

        public void WriteStartElement(string name)
        {
            _xw.WriteStartElement(name);
        }

        public void WriteStartElementWithAttributes(string name, Dictionary<string, string> attributes)
        {
            CloseTag();

            // attributes must not be null, because Count is read without a check. An empty
            // dictionary writes a plain element.
            if (attributes.Count == 0)
            {
                WriteStartElement(name);
                return;
            }

            // An xmlns entry becomes the element's namespace URI and is skipped in the loop below,
            // so it is not also written as an ordinary attribute.
            if (attributes.ContainsKey("xmlns"))
            {
                _xw.WriteStartElement(name, attributes["xmlns"]);
            }
            else
            {
                _xw.WriteStartElement(name);
            }
            foreach (var key in attributes.Keys)
            {
                if (key != "xmlns")
                {
                    _xw.WriteAttributeString(key, attributes[key]);
                }
            }
        }


        public void WriteValue(string value)
        {
            _xw.WriteValue(value);
        }

        public void WriteString(string value)
        {
            _xw.WriteString(value);
        }

        public void WriteElementString(string name, string value)
        {
            _xw.WriteElementString(name, value);
        }

        public void WriteEmptyElement(string name)
        {
            // A start followed at once by an end, with no content between them, makes XmlWriter
            // emit the short self-closing form.
            _xw.WriteStartElement(name);
            _xw.WriteEndElement();
        }

        public void WriteEndElement()
        {
            _xw.WriteEndElement();
        }

        public void WriteAttributeString(string localName, string value)
        {
            _xw.WriteAttributeString(localName, value);
        }

        private void CloseTag()
        {
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_xw != null)
                _xw.Close();
        }

        #endregion
    }
}
