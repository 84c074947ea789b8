/*
 * Writes application settings to XML and reads them back. The constructor hooks Save and Restore
 * onto SaveData's events, so both run only when SaveData raises them. Save writes up to four
 * sections from Settings through the supplied XmlWriter, with RallySettings written only when the
 * rally values have changed. Restore finds each section under /SelnoRa, walks its child elements
 * by name and assigns the matching Settings members. A missing section or child element leaves
 * those values as they are, except the three rally attributes, whose absence means false; unknown
 * element names fall through each switch.
 */
using System.Xml;


namespace SelnoRa.Framework
{
    public class SavedSettings
    {
        /// <summary>
        /// Each instance adds its own handlers, so two instances built on one SaveData would write
        /// every section twice.
        /// </summary>
        public SavedSettings(SaveData aSaveData)
        {
            aSaveData.SaveEvent += new SaveData.Saver(Save);
            aSaveData.RestoreEvent += new SaveData.Restorer(Restore);
        }

        /// <summary>
        /// Writes four sibling sections; the restore side looks each one up by name under
        /// /SelnoRa, so their order here is not relied on.
        /// </summary>
        private void Save(XmlWriter aWriter)
        {
            SaveSettings(aWriter);
            SaveGpsSettings(aWriter);
            SaveRallySettings(aWriter);
            SaveBrowserSettings(aWriter);
        }

        private void SaveSettings(XmlWriter aWriter)
        {
                aWriter.WriteStartElement("Settings");
                aWriter.WriteElementString("DefaultLengthUnits", Settings.DefaultLengthUnitsName);
                // F1 keeps one decimal, so 12.36 is saved as 12.4; the text is read back through
                // TtMath.ParseDouble.
                aWriter.WriteElementString("DefaultLength", Settings.DefaultLength.ToString("F1", TtMath.NumberFormat));
                aWriter.WriteElementString("DefaultSpeedUnits", Settings.DefaultSpeedUnitsName);
                aWriter.WriteElementString("DefaultLatLonFormat", Settings.LatLonFormatName(Settings.DefaultLatLonFormat));
                // The replay speeds are read back with int.Parse, which throws on text that is not
                // an integer, unlike the TryParse cases.
                aWriter.WriteElementString("NormalReplaySpeed", Settings.NormalReplaySpeed.ToString());
                aWriter.WriteElementString("SlowReplaySpeed", Settings.SlowReplaySpeed.ToString());
                aWriter.WriteElementString("BackGroundColor", Settings.BackGroundColor);
                aWriter.WriteElementString("ForeGroundColor", Settings.ForeGroundColor);
                // Restore recognises only BSF; any other stored text becomes TCC.
                aWriter.WriteElementString("HandicapMode", Settings.HandicapMode.ToString());
                // Stored in whole minutes, so a limit of 1 h 30 min is saved as 90.
                aWriter.WriteElementString("StartExpiryMin", ((int)Settings.StartExpiryLimit.TotalMinutes).ToString());
                // Read back through Settings.ParseDistCalculationMethod.
                aWriter.WriteElementString("DistCalculationMethod", Settings.DefaultDistanceCalculationMethod.ToString());
                // Written only when true, and restore assigns UseFleets only when the element
                // exists, so saving false leaves whatever UseFleets already holds when restoring.
                if (Settings.UseFleets)
                {
                    aWriter.WriteElementString("UseFleets", "1");
                }
                // A coordinate of exactly 0 is omitted, and on restore its absence keeps the
                // current value; F8 keeps eight decimals.
                if (Settings.DefaultLat != 0d)
                {
                    aWriter.WriteElementString("DefaultLat", Settings.DefaultLat.ToString("F8", TtMath.NumberFormat));
                }
                if (Settings.DefaultLon != 0d)
                {
                    aWriter.WriteElementString("DefaultLon", Settings.DefaultLon.ToString("F8", TtMath.NumberFormat));
                }
            
                aWriter.WriteEndElement();
        }

        private void SaveGpsSettings(XmlWriter aWriter)
        {
                aWriter.WriteStartElement("GpsSettings");
                aWriter.WriteElementString("ComPort", Settings.ComPort);
                aWriter.WriteElementString("TimeInterval", Settings.TimeInterval.ToString());
                aWriter.WriteEndElement();
        }

        private void SaveRallySettings(XmlWriter aWriter)
        {
            // When RallySettingsChanged is false the section is absent, and restore then leaves
            // every rally setting unchanged, including the three flags.
            if (Settings.RallySettingsChanged)
            {
                aWriter.WriteStartElement("RallySettings");
                    // XmlWriter accepts attributes only before any element content, so these flags
                    // must come before the first child element; restore tests only for their
                    // presence and ignores the "1".
                    if (Settings.RallyUseDefaultLengthUnits)
                        aWriter.WriteAttributeString("DefaultUnits", "1");
                    if (Settings.RallyShowStartSeconds)
                        aWriter.WriteAttributeString("ShowStartSeconds", "1");
                    if (Settings.RallyShowTimeMs)
                        aWriter.WriteAttributeString("ShowTimeMs", "1");
                    aWriter.WriteElementString("GateMaxPenalty", Settings.GateMaxPenalty.ToString());
                    aWriter.WriteElementString("StartMissPenalty", Settings.StartMissPenalty.ToString());
                    aWriter.WriteElementString("GateMissPenalty", Settings.GateMissPenalty.ToString());
                    aWriter.WriteElementString("GateOffsetMeter", Settings.DefaultGateOffsetMeter.ToString());
                    aWriter.WriteElementString("GateLengthMeter", Settings.DefaultGateLengthMeter.ToString());
                    // F4 fixes four decimals, so 2.5 is written as 2.5000.
                    aWriter.WriteElementString("MinScoreSeconds", Settings.RallyMinScoreSeconds.ToString("F4", TtMath.NumberFormat));
                    // bool.ToString writes True or False, which bool.TryParse reads back; the
                    // three flags below use 1 and 0 instead.
                    aWriter.WriteElementString("ApplyXTDPenalty", Settings.RallyApplyXTDPenalty.ToString());
                    aWriter.WriteElementString("XTDPenaltyPerMeter", Settings.RallyXTDPenaltyPerMeter.ToString("F4", TtMath.NumberFormat));
                    aWriter.WriteElementString("RallyLegNmDecPlaces", Settings.RallyLegNmDecPlaces.ToString());
                    aWriter.WriteElementString("RallyFractionalScores", Settings.RallyFractionalScores?"1":"0");
                    // The element name RallyScoreBySpeed carries RallyMultiplyPenaltiesBySpeed;
                    // restore maps the same pair.
                    aWriter.WriteElementString("RallyScoreBySpeed", Settings.RallyMultiplyPenaltiesBySpeed?"1":"0");
                    aWriter.WriteElementString("ShowMagBearings", Settings.RallyShowMagneticBearings?"1":"0");
                    // Both custom columns share the element name CustomCol and are told apart by
                    // the ix attribute; the column text is the element content.
                    aWriter.WriteStartElement("CustomCol");
                    aWriter.WriteAttributeString("ix", "1");
                    aWriter.WriteAttributeString("enabled", Settings.ScheduleCustomCol1Enabled ? "1" : "0");
                    aWriter.WriteValue(Settings.ScheduleCustomCol1);
                    aWriter.WriteEndElement();
                    aWriter.WriteStartElement("CustomCol");
                    aWriter.WriteAttributeString("ix", "2");
                    aWriter.WriteAttributeString("enabled", Settings.ScheduleCustomCol2Enabled ? "1" : "0");
                    aWriter.WriteValue(Settings.ScheduleCustomCol2);
                    aWriter.WriteEndElement();
                aWriter.WriteEndElement();
            }
        }

        private void SaveBrowserSettings(XmlWriter aWriter)
        {
            aWriter.WriteStartElement("BrowserSettings");
                aWriter.WriteElementString("FilePath", Settings.FilePath);
                // One Browser element per open year, holding that year's open months as Month
                // children.
                foreach (var year in Settings.ListOpenYears())
                {
                    aWriter.WriteStartElement("Browser");
                        aWriter.WriteAttributeString("Year", year);
                        foreach (var month in Settings.ListOpenMonths(year))
                        {
                            aWriter.WriteElementString("Month", month);
                        }
                    aWriter.WriteEndElement();
                }
            aWriter.WriteEndElement();
        }

        private void Restore(XmlDocument aXmlDoc)
        {
            // No exception is caught here, so a throw in one section, such as int.Parse on a bad
            // replay speed, stops the later sections from being restored.
            RestoreSettings(aXmlDoc);
            RestoreGpsSettings(aXmlDoc);
            RestoreRallySettings(aXmlDoc);
            RestoreBrowserSettings(aXmlDoc);
        }

        private void RestoreSettings(XmlDocument aXmlDoc)
        {
            // The XPath is absolute, so the section is found only as a direct child of a root
            // element named SelnoRa.
            XmlElement settingsNode = (XmlElement)aXmlDoc.SelectSingleNode("/SelnoRa/Settings");
            if (settingsNode != null)
            {

                // The foreach casts each child to XmlElement, so a comment or text node directly
                // under the section throws InvalidCastException.
                foreach (XmlElement element in settingsNode.ChildNodes) 
                {
                    switch (element.Name)
                    {
                        case "DefaultLengthUnits": 
                            // Only the exact text m selects meters; anything else, including an
                            // empty element, selects feet.
                            if (element.InnerText == "m")
                                Settings.DefaultLengthUnits = Settings.LengthUnits.Meter;
                            else
                                Settings.DefaultLengthUnits = Settings.LengthUnits.Feet;
                            break;
                        case "DefaultLength": 
                            Settings.DefaultLength = TtMath.ParseDouble(element.InnerText);
                            break;
                        case "DefaultSpeedUnits": 
                            // Knots must match exactly, mph is compared lower-cased, and any other
                            // text selects Kmh.
                            if (element.InnerText == "Knots")
                                Settings.DefaultSpeedUnits = Settings.SpeedUnits.Knots;
                            else if (element.InnerText.ToLower() == "mph")
                                Settings.DefaultSpeedUnits = Settings.SpeedUnits.Mph;
                            else
                                Settings.DefaultSpeedUnits = Settings.SpeedUnits.Kmh;
                            break;
                        case "DefaultLatLonFormat": 
                            // Only the exact text Decimal Degrees selects decimal degrees; every
                            // other value selects degrees plus decimal minutes.
                            if (element.InnerText == "Decimal Degrees")
                                Settings.DefaultLatLonFormat = Settings.LatLonFormat.DecimalDegrees;
                            else
                                Settings.DefaultLatLonFormat = Settings.LatLonFormat.DegreesPlusDecimalMinutes;
                            break;
                        case "DistCalculationMethod":
                            Settings.DistCalculationMethod m = Settings.ParseDistCalculationMethod(element.InnerText);
                            Settings.DefaultDistanceCalculationMethod = m;
                            // Both the default and the current method take the restored value.
                            Settings.DistanceCalculationMethod = m;
                            break;
                        case "NormalReplaySpeed": 
                            Settings.NormalReplaySpeed = int.Parse(element.InnerText);
                            break;
                        case "SlowReplaySpeed": 
                            Settings.SlowReplaySpeed = int.Parse(element.InnerText);
                            break;
                        case "BackGroundColor": 
                            // Trimmed so that whitespace around the text in the XML does not reach
                            // the color strings.
                            Settings.BackGroundColor = element.InnerText.Trim();
                            break;
                        case "ForeGroundColor": 
                            Settings.ForeGroundColor = element.InnerText.Trim();
                            break;
                        case "HandicapMode": 
                            if (element.InnerText == "BSF")
                                Settings.HandicapMode = Settings.Handicap.BSF;
                            else
                                Settings.HandicapMode = Settings.Handicap.TCC;
                            break;
                        case "StartExpiryMin":
                            int n;
                            // A failed parse leaves n at 0, so the limit becomes zero minutes; 90
                            // restores 1 h 30 min.
                            int.TryParse(element.InnerText, out n);
                            Settings.StartExpiryLimit = System.TimeSpan.FromMinutes(n);
                            break;
                        case "UseFleets":
                            // Only 1 means true, matching what SaveSettings writes.
                            Settings.UseFleets = element.InnerText == "1";
                            break;
                        case "DefaultLat": 
                            Settings.DefaultLat = TtMath.ParseDouble(element.InnerText);
                            break;
                        case "DefaultLon": 
                            Settings.DefaultLon = TtMath.ParseDouble(element.InnerText);
                            break;
                    }
                } 
            }
        }

        private void RestoreGpsSettings(XmlDocument aXmlDoc)
        {
            XmlElement GpsSettingsNode = (XmlElement)aXmlDoc.SelectSingleNode("/SelnoRa/GpsSettings");
            if (GpsSettingsNode != null)
            {
                uint n;
                foreach (XmlElement element in GpsSettingsNode.ChildNodes) 
                {
                    switch (element.Name)
                    {
                        case "ComPort":
                            // Taken verbatim, without the trimming applied to the colors.
                            Settings.ComPort = element.InnerText;
                            break;
                        // Text that fails to parse sets DefaultTimeInterval.
                        case "TimeInterval":
                            if (!uint.TryParse(element.InnerText, out n))
                                Settings.TimeInterval = Settings.DefaultTimeInterval;
                            else
                                Settings.TimeInterval = n;
                            break;
                    }
                } 
            }
        }

        private void RestoreRallySettings(XmlDocument aXmlDoc)
        {
            XmlElement node = (XmlElement)aXmlDoc.SelectSingleNode("/SelnoRa/RallySettings");
            if (node != null)
            {
                // A RallySettings section without one of these attributes turns that flag off.
                Settings.RallyUseDefaultLengthUnits = node.HasAttribute("DefaultUnits");
                Settings.RallyShowStartSeconds = node.HasAttribute("ShowStartSeconds");
                Settings.RallyShowTimeMs = node.HasAttribute("ShowTimeMs");
                int n;
                bool b;
                foreach (XmlElement element in node.ChildNodes) 
                {
                    switch (element.Name) 
                    {
                        // Each integer field keeps its current value when parsing fails, because
                        // break leaves the switch before the assignment.
                        case "GateMaxPenalty": 
                            if (!int.TryParse(element.InnerText, out n)) 
                                break;
                            Settings.GateMaxPenalty = n;
                            break;
                        case "StartMissPenalty": 
                            if (!int.TryParse(element.InnerText, out n)) 
                                break;
                            Settings.StartMissPenalty = n;
                            break;
                        case "GateMissPenalty": 
                            if (!int.TryParse(element.InnerText, out n)) 
                                break;
                            Settings.GateMissPenalty = n;
                            break;
                        case "GateOffsetMeter": 
                            if (!int.TryParse(element.InnerText, out n)) 
                                break;
                            Settings.DefaultGateOffsetMeter = n;
                            break;
                        case "GateLengthMeter": 
                            if (!int.TryParse(element.InnerText, out n)) 
                                break;
                            Settings.DefaultGateLengthMeter = n;
                            break;
                        case "MinScoreSeconds": 
                            // Unlike the integer fields, the two double values have no
                            // parse-failure branch here and go straight to TtMath.ParseDouble.
                            Settings.RallyMinScoreSeconds = TtMath.ParseDouble(element.InnerText);
                            break;
                        case "ApplyXTDPenalty": 
                            // bool.TryParse ignores case, so both True and true parse; any other
                            // text keeps the current value.
                            if (!bool.TryParse(element.InnerText, out b)) 
                                break;
                            Settings.RallyApplyXTDPenalty = b;
                            break;
                        case "XTDPenaltyPerMeter": 
                            Settings.RallyXTDPenaltyPerMeter = TtMath.ParseDouble(element.InnerText);
                            break;
                        case "RallyLegNmDecPlaces": 
                            if (!int.TryParse(element.InnerText, out n)) 
                                break;
                            Settings.RallyLegNmDecPlaces = n;
                            break;
                        case "RallyFractionalScores":
                            Settings.RallyFractionalScores = element.InnerText == "1";
                            break;
                        case "RallyScoreBySpeed":
                            Settings.RallyMultiplyPenaltiesBySpeed = element.InnerText == "1";
                            break;
                        case "ShowMagBearings":
                            Settings.RallyShowMagneticBearings = element.InnerText == "1";
                            break;
                        case "CustomCol": 
                            // The enabled flag is read first; an ix other than 1 or 2 drops the
                            // element.
                            b = element.GetAttribute("enabled") == "1";
                            if (element.GetAttribute("ix") == "1")
                            {
                                Settings.ScheduleCustomCol1Enabled = b;
                                Settings.ScheduleCustomCol1 = element.InnerText;
                            }
                            else if (element.GetAttribute("ix") == "2")
                            {
                                Settings.ScheduleCustomCol2Enabled = b;
                                Settings.ScheduleCustomCol2 = element.InnerText;
                            }
                            break;
                    }
                } 
            } 
        }

        private void RestoreBrowserSettings(XmlDocument aXmlDoc)
        {
            XmlElement node = (XmlElement)aXmlDoc.SelectSingleNode("/SelnoRa/BrowserSettings");
            if (node != null)
            {
                // Reassigned from each Browser element before that element's months are added.
                string year = string.Empty;
                foreach (XmlElement element in node.ChildNodes) 
                {
                    switch (element.Name) 
                    {
                        case "FilePath": 
                            Settings.FilePath = element.InnerText;
                            break;
                        case "Browser": 
                            // Each Browser element needs a Year attribute; without it
                            // Attributes["Year"] is null and reading Value throws
                            // NullReferenceException.
                            year = element.Attributes["Year"].Value;
                            // Only Month children are added, each paired with this element's year
                            // through Settings.AddOpenMonth.
                            foreach (XmlElement month in element.ChildNodes)
                                if (month.Name == "Month")
                                    Settings.AddOpenMonth(year, month.InnerText);
                            break;
                    }
                } 
            } 
        }
        }
}
