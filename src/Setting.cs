using System;

namespace SelnoRa.Framework
{
    // Setting encapsulates a value that may be attached to an XMl element as an attribute xml.attr.Tag =value
    // and when xml element containing an attribute is deserialised then the value of the matching setting is also restored

    public class Setting
    {
        private string _tag;
        private Func<String> _getter;
        private Action<String> _setter;
        private bool _isAttribute;
        private bool _isBool;

        public Setting(string tag, Func<String> getter, Action<String> setter, bool isAttribute)
            : this(tag, getter, setter, isAttribute, false)
        {
        }

        public Setting(string tag, Func<String> getter, Action<String> setter, bool isAttribute, bool isBool)
        {
            _tag = tag;
            _getter = getter;
            _setter = setter;
            _isAttribute = isAttribute;
            _isBool = isBool;
        }

        public String Tag { get { return _tag; } }
        public bool IsAttribute { get { return _isAttribute; } }
        public bool IsBool { get { return _isBool; } }

        public String GetValue()
        {
            // The delegates are stored as given, so a null getter or setter throws only when it is
            // used.
            return _getter();
        }

        public void SetValue(String value)
        {
            _setter(value);
        }
    }
}
