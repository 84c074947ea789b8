/*
 * Pairs XML tags with save and restore callbacks so that several independent components can share
 * one document. Serialise writes a root element, then calls every section's save callback in
 * registration order. Restore hands the reader this object as its delegate. The reader then
 * reports each start element to ReadXmlStartElement, which passes control to the section whose tag
 * matches.
 */
using System.Collections.Generic;
using System;

namespace SelnoRa.Framework
{
    public class SaveDocument : StreamingXmlReader.XmlDelegate
    {
        private class Section
        {
            public String Tag;
            public Action<StreamingXmlWriter> Save;
            public Action<StreamingXmlReader> Restore;
        }

        private String _rootTag;
        private List<Section> _sections = new List<Section>();

        public SaveDocument(String rootTag)
        {
            _rootTag = rootTag;
        }

        public String RootTag { get { return _rootTag; } }

        protected bool HasSections
        {
            get { return 0 != _sections.Count; }
        }
        
        public void AddSection(String tag, Action<StreamingXmlWriter> save, Action<StreamingXmlReader> restore)
        {
            Section section = new Section();
            section.Tag = tag;
            section.Save = save;
            section.Restore = restore;
            _sections.Add(section);
        }

        public void AddSection(SettingsGroup group)
        {
            // The wrapper writes the group only when NeedsSave is true. A group without changes
            // writes no element and is left alone on restore.
            AddSection(group.Tag, (StreamingXmlWriter xw) => { if (group.NeedsSave) group.Serialise(xw); },
                group.Restore);
        }

        public void Serialise(StreamingXmlWriter xw)
        {
            xw.WriteStartElement(_rootTag);

            foreach (Section section in _sections)
            {
                section.Save(xw);
            }

            xw.WriteEndElement();
        }

        public void Restore(StreamingXmlReader xr)
        {
            // The element with tag _rootTag is already open so tell the reader to start from here
            xr.RegisterDelegate(this, _rootTag);
            // Parse drives the callbacks below until the reader finishes.
            xr.Parse();
        }

        // XmlDelegate
        public void ReadXmlStartElement(string elementName, Dictionary<string, string> attributes, StreamingXmlReader reader)
        {
            // The first section registered with a matching tag handles the element, so a duplicate
            // tag never reaches its later sections. Elements with no matching section are ignored.
            foreach (Section section in _sections)
            {
                if (elementName == section.Tag)
                {
                    section.Restore(reader);
                    return;
                }
            }
        }

        public void ReadXmlEndElement(string elementName, string content, StreamingXmlReader reader)
        {
        }

    }
}
