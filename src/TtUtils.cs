/*
 * Static helpers that truncate strings without splitting a surrogate pair, and convert and format
 * distances and speeds from meters and km/h into the units chosen in Settings. They also wrap
 * Array.Copy and a case-insensitive Enum.Parse.
 */
using System;

namespace SelnoRa.Framework
{
  public class TtUtils
  {
    public static string Truncate(string value, int maxLength)
    {
      if (value == null || value.Length <= maxLength)
        return value;

      if (maxLength <= 0)
        return string.Empty;

      // If the last kept char is a high surrogate, cutting here would drop its partner, so one
      // more char is removed: "ab" followed by an emoji, with maxLength 3, yields "ab".
      char end = value[maxLength - 1];
      if (end >= 0xD800 && end <= 0xDBFF) // unicode surrogate pair - reduce end by one additional character to prevent break
        --maxLength;

      return value.Substring(0, maxLength);
    }

    public static double LocalizedDistance(double distMeter)
    {
      // Any length unit other than Meter is treated as feet.
      if (Settings.DefaultLengthUnits == Settings.LengthUnits.Meter)
        return distMeter;

      return (distMeter * 3.2808399); // feet per meter

    }

    public static double LocalizedSpeed(double speedKmh)
    {
      switch (Settings.DefaultSpeedUnits)
      {
        case Settings.SpeedUnits.Knots:
          return speedKmh * 0.5399568; // knots per km/h
        case Settings.SpeedUnits.Mph:
          return speedKmh * 0.621371; // mph per km/h
      }

      return speedKmh;
    }

    public static double SpeedKmhFromLocalizedSpeed(double localSpeed)
    {
      // This is the inverse of LocalizedSpeed; units other than knots and mph pass through
      // unchanged.
      switch(Settings.DefaultSpeedUnits)
      {
        case Settings.SpeedUnits.Knots:
          return localSpeed / 0.5399568; // km/h per knot
        case Settings.SpeedUnits.Mph:
          return localSpeed / 0.621371; //km/h per mph
      }

      return localSpeed;
    }

    public static string FormatDistance(double distMeter)
    {
      if (Settings.DefaultLengthUnits == Settings.LengthUnits.Meter)
      {
        // For example, 9999 gives "9999m", 12345 gives "12.3km" and 150000 gives "150km".
        if (distMeter < 10000)
          return (distMeter).ToString("F0") + "m";
        else if (distMeter < 100000)
          return (distMeter / 1000).ToString("F1") + "km";
        else
          return (distMeter / 1000).ToString("F0") + "km";
      }

      double feet = TtMath.LengthFeet(distMeter);
      // Below 20 ft the value is shown in feet, and below one nautical mile in yards (3000 ft
      // gives "1000yrd"). Below ten nautical miles it is shown in nautical miles to three
      // decimals, and beyond that to one.
      if (feet < 20)
        return feet.ToString("F0") + "ft";
      else if (feet < 6076.1155) // feet per nautical mile
        return (feet / 3).ToString("F0") + "yrd";
      else if (feet < 60761.155)
        return (feet / 6076.1155).ToString("F3") + "nm";
      else
        return (feet / 6076.1155).ToString("F1") + "nm";
    }

    public static void ArrayCopy(Array sourceArray, Array destArray, int length)
    {
      Array.Copy(sourceArray, destArray, length);
    }

    public static object EnumParse(Type enumType, string value) { return Enum.Parse(enumType, value, true); }
  }
}
