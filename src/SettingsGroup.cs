/*
 * Base for a named group of settings saved as one XML element. Subclasses register each setting as
 * a tag with string getter and setter delegates, placed as an attribute or as a child element.
 * Typed helpers convert bool, int and double values to and from strings. Serialise writes
 * attribute settings into the start tag, then element settings, then any subclass content. Restore
 * registers the group with the streaming reader, whose callbacks feed values back in. Update flags
 * changes, which NeedsSave consults when SaveOnlyWhenChanged is on. BrowserSettings adds a file
 * path and a map from year to open months, saved as nested elements.
 */
using System;
using System.Collections.Generic;

namespace SelnoRa.Framework {

    public abstract class SettingsGroup : StreamingXmlReader.XmlDelegate {
        // holds name/value pairs with functions to get the values from internal state
        // and set internal state from the strings recovered from persistence

        private string _tag; //root tag for this group of settings
        private bool _changed = false;
        /// <summary>
        /// When true, NeedsSave depends on Changed.
        /// </summary>
        private bool _saveOnlyWhenChanged;
        /// <summary>
        /// When false, bool settings that are false are left out of the output and reset to false
        /// on restore.
        /// </summary>
        private bool _saveFalseBools;

        /// <summary>
        /// Registration order sets the output order, and CopyFrom pairs settings by this position.
        /// </summary>
        private List<Setting> _settings = new List<Setting>();

        public SettingsGroup(string groupTag) {
            _tag = groupTag;
        }

        public string Tag {
            get {return _tag;}
        }

        public virtual bool Changed {
            get { return _changed; }
        }

        protected bool SaveOnlyWhenChanged {
            get { return _saveOnlyWhenChanged; }
            set { _saveOnlyWhenChanged = value; }
        }

        protected bool SaveFalseBools {
            get { return _saveFalseBools; }
            set { _saveFalseBools = value; }
        }

        public bool NeedsSave {
            get { return !_saveOnlyWhenChanged || Changed; }
        }

        protected T Update<T>(T current, T value) {
            // Object.Equals handles nulls on either side. The flag is only ever set here, never
            // cleared, and the new value is returned for the caller to store.
            if (! Object.Equals(current, value)) {
                _changed = true;
            }
            return value;
        }

        protected void Add(string tag, Func<string> getter, Action<string> setter) {
            _settings.Add(new Setting(tag, getter, setter, false));
        }

        protected void AddAttr(string tag, Func<string> getter, Action<string> setter) {
            _settings.Add(new Setting(tag, getter, setter, true));
        }

        protected void AddBool(string tag, Func<bool> getter, Action<bool> setter) {
            // Bool settings carry an extra flag so a false value can be omitted on save.
            _settings.Add(new Setting(tag, BoolGetter(getter), BoolSetter(setter), false, true));
        }

        protected void AddBoolAttr(string tag, Func<bool> getter, Action<bool> setter) {
            _settings.Add(new Setting(tag, BoolGetter(getter), BoolSetter(setter), true, true));
        }

        protected void AddInt(string tag, Func<int> getter, Action<int> setter) {
            Add(tag, IntGetter(getter), IntSetter(setter));
        }

        protected void AddIntAttr(string tag, Func<int> getter, Action<int> setter) {
            AddAttr(tag, IntGetter(getter), IntSetter(setter));
        }

        protected void AddDouble(string tag, Func<double> getter, Action<double> setter, string format) {
            Add(tag, DoubleGetter(getter, format), DoubleSetter(setter));
        }

        protected void AddDoubleAttr(string tag, Func<double> getter, Action<double> setter, string format) {
            AddAttr(tag, DoubleGetter(getter, format), DoubleSetter(setter));
        }

        protected void AddString(string tag, Func<string> getter, Action<string> setter) {
            Add(tag, getter, setter);
        }

        protected void AddStringAttr(string tag, Func<string> getter, Action<string> setter) {
            AddAttr(tag, getter, setter);
        }

        private static Func<string> BoolGetter(Func<bool> getter) {
            return () => {return getter() ? "1" : "0";};
        }
        
        private static Action<string> BoolSetter(Action<bool> setter) {
            return (s) => setter(ParseBool(s));
        }

        private static Func<string> IntGetter(Func<int> getter) {
            return () => getter().ToString();
        }

        private static Action<string> IntSetter(Action<int> setter) {
            return (s) => {
                int value;
                // An unparsable string leaves the current value unchanged.
                if (Int32.TryParse(s, out value)) {
                    setter(value);
                }
            };
        }

        private static Func<string> DoubleGetter(Func<double> getter, string format) {
            // Formatted with TtMath.NumberFormat so the text does not depend on the machine's
            // culture.
            return () => getter().ToString(format, TtMath.NumberFormat);
        }

        private static Action<string> DoubleSetter(Action<double> setter) {
            // NaN values are ignored
            return (s) => {
                double value;
                if (TtMath.TryParseDouble(s, out value)) {
                    if (! Double.IsNaN(value)) {
                        setter(value);
                    }
                }
            };
        }

        private static bool ParseBool(string s) {
            // Only "1" or "true" in any letter case read as true; null and anything else read as
            // false.
            return s == "1" || (s != null && s.ToLower() == "true");
        }

        public void CopyFrom(SettingsGroup other) {
            // Pairs settings by position, not tag, stopping at the shorter list, so it only makes
            // sense between groups registered in the same order. Null values are skipped.
            for (int i = 0; i < _settings.Count && i < other._settings.Count; i++) {
                string value = other._settings[i].GetValue();
                if (value != null) {
                    _settings[i].SetValue(value);
                }
            }
        }

        public void Serialise(StreamingXmlWriter xw) {
            Dictionary<string, string> atts = new Dictionary<string, string>();
            foreach (Setting setting in _settings) {
                string val = SerialisedValue(setting);
                // Attribute values are gathered first because they must be written with the start
                // tag, before any child element.
                if (setting.IsAttribute && val != null) {
                    atts[setting.Tag] = val;
                }
            }
            xw.WriteStartElementWithAttributes(_tag, atts);
            foreach (Setting setting in _settings) {
                string val = SerialisedValue(setting);
                if (!setting.IsAttribute && val != null) {
                    xw.WriteElementString(setting.Tag, val);
                }
            }
            SerialiseContent(xw);
            xw.WriteEndElement();
        }

        private string SerialisedValue(Setting setting) {
            string val = setting.GetValue();
            // A false bool gives null and is skipped; ReadXmlStartElement resets bools to false to
            // match.
            if (setting.IsBool && val == "0" && ! _saveFalseBools) {
                return null;
            }
            return val;
        }

        protected virtual void SerialiseContent(StreamingXmlWriter xw) {
        }

        public void Restore(StreamingXmlReader xr) {
            // After this, the reader calls this group's ReadXml methods for the tagged element and
            // its contents.
            xr.RegisterAndUseDelegate(this, _tag);
        }

        public virtual void ReadXmlStartElement(string elementName, Dictionary<string, string> attributes, StreamingXmlReader reader) {
             // default behaviour supports persistence of simple list of name/value pairs
             if (elementName != _tag) {
                 return;
             }

             // initialise bools as not set
             if (!_saveFalseBools) {
                 // False bools were not written, so every bool is set to false first and only the
                 // values present override it.
                 foreach (Setting setting in _settings) {
                     if (setting.IsBool) {
                         setting.SetValue("0");
                     }
                 }
             }

             // apply persisted attributes - ignores extra attributes for forward compatibility
             if (attributes == null) {
                 return;
             }
             foreach (Setting setting in _settings) {
                 if (setting.IsAttribute && attributes.ContainsKey(setting.Tag)) {
                     setting.SetValue(attributes[setting.Tag]);
                 }
             }
        }

        /// <summary>
        /// Child elements are matched to non-attribute settings by tag; the first match takes the
        /// content and the search stops.
        /// </summary>
        public virtual void ReadXmlEndElement(string elementName, string content, StreamingXmlReader reader) {
            // default behaviour to set name value pairs for compatibility with oldest versions of settings 
            if (elementName == _tag) {
                return;
            }
            foreach (Setting setting in _settings) {
                if (! setting.IsAttribute && setting.Tag == elementName) {
                    setting.SetValue(content);
                    return;
                }
            }
        }
    }

    public class BrowserSettings : SettingsGroup {
        
        string _filePath = String.Empty;

        /// <summary>
        /// Year of the Browser element being read, so Month elements inside it are filed under that
        /// year; null outside one.
        /// </summary>
        string _restoreYear;
        Dictionary<string, List<string>> _openFolders = new Dictionary<string, List<string>>();

        public BrowserSettings() : base("BrowserSettings") {
            AddString("FilePath", () => FilePath, v => FilePath = v);
        }

        public string FilePath {
            get { return _filePath; }
            // Null is stored as empty, and Update flags the group as changed when the path
            // differs.
            set { _filePath = Update(_filePath, value ?? String.Empty); }
        }

        public void ResetBrowseTree() {
            _openFolders.Clear();
        }

        public IEnumerable<string> ListOpenYears() {
            // Returns the live key collection of the map.
            return _openFolders.Keys;
        }

        public bool IsYearOpen(string year) {
            return _openFolders.ContainsKey(year);
        }

        public bool IsMonthOpen(string year, string monthArg) {
            if (IsYearOpen(year)) {
                foreach (string month in _openFolders[year]) {
                    if (monthArg == month) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces any months already held for the year.
        /// </summary>
        public void SetOpenMonths(string year, IEnumerable<string> monthsArg) {
            if (!_openFolders.ContainsKey(year)) {
                _openFolders.Add(year, new List<string>());
            }
            List<string> months = _openFolders[year];
            months.Clear();
            foreach (string m in monthsArg) {
                months.Add(m);
            }
        }
     
        public void AddOpenMonth(string year, string month) {
            if (!_openFolders.ContainsKey(year)) {
                _openFolders.Add(year, new List<string>());
            }
            // Duplicate months are not checked for and are kept.
            _openFolders[year].Add(month);
        }

        public IList<string> ListOpenMonths(string year) {
            if (!_openFolders.ContainsKey(year)) {
                return new List<string>();
            }
            // The stored list itself is returned, so changes to it change this object's state.
            return _openFolders[year];
        }

        /// <summary>
        /// Writes one Browser element per year, with that year as an attribute and a Month child
        /// per open month.
        /// </summary>
        protected override void SerialiseContent(StreamingXmlWriter xw) {
            foreach (KeyValuePair<string, List<string>> kvp in _openFolders) {
                xw.WriteStartElement("Browser");
                xw.WriteAttributeString("Year", kvp.Key);
                foreach (string month in kvp.Value) {
                    xw.WriteElementString("Month", month);
                }
                xw.WriteEndElement();
            }
        }

        public override void ReadXmlStartElement(string elementName, Dictionary<string, string> attributes, StreamingXmlReader reader) {
            // The base call applies attributes only for the group's own tag, so it is harmless for
            // nested elements.
            base.ReadXmlStartElement(elementName, attributes, reader);

            if (elementName == "Browser") {
                _restoreYear = (attributes != null && attributes.ContainsKey("Year")) ? attributes["Year"] : null;
            }
        } 

        public override void ReadXmlEndElement(string elementName, string content, StreamingXmlReader reader) {
            base.ReadXmlEndElement(elementName, content, reader);

            // A Month outside a Browser element has no year and is ignored.
            if (elementName == "Month" && _restoreYear != null) {
                AddOpenMonth(_restoreYear, content);
            }
            else if (elementName == "Browser") {
                _restoreYear = null;
            }
        }
    }
}
