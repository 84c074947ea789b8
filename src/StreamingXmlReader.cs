/*
 * Walks an XML document forward with XmlReader and reports each element's start, with its
 * attributes, and its end, with its text, to a callback object. Callbacks come from a stack of
 * element-name and delegate pairs, newest first: a delegate becomes active when its element starts
 * and is popped when that element ends, so a handler can register another for a nested element and
 * get control back afterwards. Callbacks receive this reader so they can register delegates or
 * call AbortParsing; any exception they throw is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;


namespace SelnoRa.Framework
{
    public class StreamingXmlReader : IDisposable
    {
        public interface XmlDelegate
        {
            void ReadXmlStartElement(string element, Dictionary<string, string> attributes, StreamingXmlReader src);
            void ReadXmlEndElement(string element, string content, StreamingXmlReader src);
        }

        string _currentElement;
        /// <summary>
        /// Reused for every element and cleared at each start, so callbacks must copy any
        /// attributes they keep.
        /// </summary>
        Dictionary<string, string> _currentAttributes = new Dictionary<string, string>();
        /// <summary>
        /// Cleared at each start and end tag, so an end callback gets only the text after the
        /// element's last child.
        /// </summary>
        string _content = string.Empty;
        string _error;
        XmlDelegate _currentDelegate;
        List<Tuple<string,XmlDelegate>> _delegateStack = new List<Tuple<string, XmlDelegate>>();
        /// <summary>
        /// Blocks re-entry into Parse; AbortParsing clears it.
        /// </summary>
        bool _parsing = false;
        XmlReader _reader;

        public StreamingXmlReader(string fileUri)
        {
            _reader = XmlReader.Create(fileUri);
        }

        public StreamingXmlReader(Stream strm)
        {
            _reader = XmlReader.Create(strm);
        }

        public string CurrentElement { get { return _currentElement; } }
        public Dictionary<string, string> CurrentAttributes { get { return _currentAttributes; } }
        public string Error { get { return _error; } }

        /// <summary>
        /// The delegate takes over at once only if it is registered for the element being read now;
        /// otherwise it takes over when that element next starts.
        /// </summary>
        public void RegisterDelegate(XmlDelegate callback, string element)
        {
            Tuple<string, XmlDelegate> item = new Tuple<string, XmlDelegate>(element, callback);
            _delegateStack.Insert(0, item);
            if (_currentElement == element)
                _currentDelegate = callback;
        }

        /// <summary>
        /// The delegate becomes current at once; if its element is the one just started, the start
        /// callback is replayed, since that event was already delivered.
        /// </summary>
        public void RegisterAndUseDelegate(XmlDelegate callback, string element)
        {
            Tuple<string, XmlDelegate> item = new Tuple<string, XmlDelegate>(element, callback);
            _delegateStack.Insert(0, item);
            _currentDelegate = callback;
            if (_currentElement == element)
            {
                try
                {
                    _currentDelegate.ReadXmlStartElement(element, _currentAttributes, this);
                }
                catch (Exception)
                {
                }
            }
        }

        public void Parse()
        {
            if (_reader != null && !_parsing)
            {
                _parsing = true;
                // Skips the declaration, comments and whitespace to reach the root element.
                _reader.MoveToContent();
                while (_parsing)
                {
                    switch (_reader.NodeType)
                    {
                        case XmlNodeType.Element:
                        case XmlNodeType.Document:
                            _currentElement = _reader.Name;
                            _currentAttributes.Clear();
                            if (_reader.MoveToFirstAttribute()) 
                            {
                                _currentAttributes.Add(_reader.Name, _reader.Value);
                                while (_reader.MoveToNextAttribute()) 
                                {
                                    _currentAttributes.Add(_reader.Name, _reader.Value);
                                }
                            }
                            // Moves back from the last attribute to the element, which
                            // IsEmptyElement and the next Read need.
                            _reader.MoveToElement();
                            ProcessStartElement(_reader.IsEmptyElement);
                            break;

                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            _content += _reader.Value;
                            break;

                        case XmlNodeType.EndElement:
                            if (!string.IsNullOrEmpty(_content))
                            {
                                // XmlReader has already decoded entities, so this decodes a second
                                // layer: "&amp;lt;" in the file reaches callbacks as "<".
                                _content = _content.Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"");
                            }
                            ProcessEndElement(_reader.Name);
                            break;
                    }
                    // AbortParsing takes effect after the current node is handled.
                    if (!_reader.Read())
                        break;
                }
                _parsing = false;
            }
        }

        void ProcessStartElement(bool isEmptyElement)
        {
            ActivateDelegateForElement(_currentElement);
            _content = string.Empty;
            if (_currentDelegate != null)
            {
                try
                {
                    _currentDelegate.ReadXmlStartElement(_currentElement, _currentAttributes, this);
                }
                catch (Exception)
                {
                }
            }

            // An empty tag such as <a/> yields no EndElement node, so its end is raised here.
            if (isEmptyElement)
                ProcessEndElement(_currentElement);
        }

        void ProcessEndElement(string elementName)
        {
            // Captured before the callback, so popping is judged against the delegate that handled
            // this end even if the callback switched _currentDelegate.
            XmlDelegate delegateContext = _currentDelegate;
            if (_currentDelegate != null)
            {
                try
                {
                    _currentDelegate.ReadXmlEndElement(elementName, _content, this);
                }
                catch (Exception)
                {
                }
            }
            PopDelegateIfDone(delegateContext, elementName);
            _content = string.Empty;
        }

        void ActivateDelegateForElement(string elementName)
        {
            // Scans newest first and stops at the current delegate, so only delegates registered
            // after it can take over.
            for (int ii = 0; ii < _delegateStack.Count; ++ii)
            {
                Tuple<string,XmlDelegate> item = _delegateStack[ii];
                if (item.Item2 == _currentDelegate)
                    break;
                if (item.Item1 == elementName)
                {
                    _currentDelegate = item.Item2;
                    break;
                }
            }
        }

        /// <summary>
        /// Pops only when the top entry is this delegate and names this element; control then
        /// passes to the next entry down, or to none.
        /// </summary>
        void PopDelegateIfDone(XmlDelegate currentDelegate, string elementName)
        {
            if (_delegateStack.Count == 0)
                return;
            Tuple<string, XmlDelegate> item = _delegateStack[0];
            if (item.Item2 == currentDelegate && item.Item1 == elementName)
            {
                _delegateStack.RemoveAt(0);
                if (_currentDelegate == currentDelegate)
                {
                    if (_delegateStack.Count != 0)
                        _currentDelegate = _delegateStack[0].Item2;
                    else
                        _currentDelegate = null;
                }
            }
        }

        public void AbortParsing()
        {
            _parsing = false;
        }

        /// <summary>
        /// With default XmlReaderSettings, a stream given to the constructor is left open for its
        /// owner.
        /// </summary>
        public void Dispose()
        {
            _reader.Close();
        }
    }
}
