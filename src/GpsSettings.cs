/*
 * Holds a serial port name and a time interval as a named settings group, registering both with
 * getter and setter lambdas.
 */
namespace SelnoRa.Framework
{
    public class GpsSettings : SettingsGroup
    {
        public const int DefaultTimeInterval = 5;
        private string _comPort = string.Empty;
        private int _timeInterval = DefaultTimeInterval;

        public GpsSettings() : base("GpsSettings")
        {
            AddString("ComPort", () => ComPort, v => ComPort = v);
            AddInt("TimeInterval", () => TimeInterval, v => TimeInterval = v);
        }

        public GpsSettings(GpsSettings other) : this()
        {
            CopyFrom(other);
        }

        public string ComPort
        {
            get { return _comPort; }
            set { _comPort = Update(_comPort, value ?? string.Empty); }
        }

        public int TimeInterval
        {
            get { return _timeInterval; }
            // Zero or negative input is replaced by the default, so setting -3 stores 5.
            set { _timeInterval = Update(_timeInterval, value > 0 ? value : DefaultTimeInterval); }
        }
    }
}
