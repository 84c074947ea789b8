using System;

namespace SelnoRa.Framework
{
    // This is a port of GeographicLib to C# (http://geographiclib.svn.sourceforge.net/viewvc/geographiclib/trunk/C++/)
    // At the level of function calls, method names (some artificially adjusted to sound better when used in Geodesic)
    // remain unchanged. Details of data structures and any conversions between degrees/radians are changed in the highest
    // level functions only to minimise the number of functions called.

    internal static class GeodesicMath
    {
        /// <summary>
        /// Angles in this class are in degrees unless a name says otherwise.
        /// </summary>
        internal const int QuarterTurn = 90;
        internal const int HalfTurn = 180;
        internal const int FullTurn = 360;

        /// <summary>
        /// 2^-52, the double epsilon. Shifts of 29 and 23 are used because a single 1 &lt;&lt; 52
        /// would overflow int.
        /// </summary>
        internal const double DoubleEpsilon = 1.0 / (1 << 29) / (1 << 23); // inverse powers of 2 to avoid rounding errors
        internal const double DoubleMin = 2.2250738585072014e-308; // The smallest normalised value that is greater than zero
        internal const int DoubleMantissaDigits = 53;

        internal readonly static double Degree = System.Math.PI / HalfTurn;

        /// <summary>
        /// Square
        /// </summary>
        internal static double Sq(double x)
        {
            return x * x;
        }

        /// <summary>
        /// XOR sign bit operator for testing the sign of a number
        /// </summary>
        internal static bool SignBit(double x)
        {
            // Tells -0.0 from +0.0, since 1 / -0.0 is negative infinity.
            return x < 0 || (x == 0 && 1 / x < 0);
        }

        /// <summary>
        /// +x/-x but then XOR'd with <paramref name="sign"/>
        /// </summary>
        internal static double CopySign(double magnitudeArg, double sign)
        {
            double magnitude = System.Math.Abs(magnitudeArg);

            // "copysign(1,-0.0)   // The sign bit of -0.0 is set (-1.0) and
            //                     // so is that of -NaN"
            return SignBit(sign) ? -magnitude : magnitude; // Copy sign and and clear and set absolute value.
        }

        /// <summary>
        /// https://en.wikipedia.org/wiki/Cube_root
        /// </summary>
        internal static double Cbrt(double x)
        {
            // Math.Pow returns NaN for a negative base with a fractional power, so the root is
            // taken of |x| and the sign is put back. Cbrt(-8) = -2.
            return CopySign(System.Math.Pow(System.Math.Abs(x), (1.0 / 3.0)), x);
        }

        /// <summary>
        /// http://stackoverflow.com/questions/3764978/why-hypot-function-is-so-slow
        /// </summary>
        internal static double Hypot(double xArg, double yArg)
        {
            double x = System.Math.Abs(xArg);
            double y = System.Math.Abs(yArg);

            if (x < y)
            {
                double temp = x;
                x = y;
                y = temp;
            }

            if (x == 0) // For when the largest number is zero
            {
                return 0;
            }
            else
            {
                double yOnX = y / x;
                // Scaling by the larger value keeps the square from overflowing. Hypot(3, 4) = 4 *
                // sqrt(1 + 0.5625) = 5.
                return x * System.Math.Sqrt(1 + (yOnX * yOnX));
            }
        }

        /// <summary>
        /// Make v (x, y) length one
        /// </summary>
        internal static void Norm(ref double x, ref double y)
        {
            // (0, 0) gives hyp = 0, so both results become NaN.
            double hyp = Hypot(x, y);
            x = x / hyp;
            y = y / hyp;
        }

        /// <summary>
        /// https://www.cs.berkeley.edu/~wkahan/Math128/Sum.pdf
        /// </summary>
        /// <returns>Nearest representation of <paramref name="u"/> + <paramref name="v"/>.</returns>
        /// <param name="error">the error in that representation.</param>
        internal static double Sum(double u, double v, out double error)
        {
            // This is the TwoSum method: the sum plus the error exactly equals u + v. For example,
            // 1e16 + 1 gives 1e16 with an error of 1.
            double uPlusV = u + v;
            double uPrime = uPlusV - v;
            double vPrime = uPlusV - uPrime;
            uPrime -= u;
            vPrime -= v;
            // Gives an error of exactly zero with the sum's sign when the sum is zero.
            error = uPlusV != 0 ? -(uPrime + vPrime) : uPlusV;
            return uPlusV;
        }

        /// <summary>
        /// Evaluate a polynomial.
        /// <paramref name="offset"/> points to the first <paramref name="coefficient"/> in an indexable container.
        /// <paramref name="order"/> determines the order of the polynomial. If <paramref name="order"/> is -1 then the 0 is returned.
        /// http://mathworld.wolfram.com/HornersMethod.html
        /// </summary>
        /// <returns><paramref name="coefficients"/>[<paramref name="offset"/>] x^n + ... + <paramref name="coefficients"/>[<paramref name="offset"/> + <paramref name="order"/>].</returns>
        internal static double PolyVal(int order, double[] coefficients, int offset, double x)
        {
            // Coefficients go from the highest power down. For order 2 with [1, 2, 3] at x = 2,
            // the result is 1*4 + 2*2 + 3 = 11.
            double result = order < 0 ? 0 : coefficients[offset++];
            while (--order >= 0)
            {
                result = (result * x) + coefficients[offset++];
            }
            return result;
        }

        /// <summary>
        /// IEEE floating point remainder.
        /// </summary>
        /// <returns>IEEE Remainder.</returns>
        internal static double IEEERemainder(double x, double y)
        {
            // If either number is a value indicating overflow then no accurate calculation can take place
            // So return NaN.
            if (double.IsNaN(x) || double.IsNaN(y) || y == 0)
            {
                return double.NaN;
            }

            // Rounds the quotient to the nearest whole number, with ties going to the even one.
            // IEEERemainder(270, 360) is 270 - 360 = -90.
            double result = x / y;
            double quotient = System.Math.Floor(result);
            double fraction = result - quotient;

            // Round the quotient to the nearest whole number; ties go to the even quotient.
            if (fraction > 0.5)
            {
                ++quotient;
            }
            else if (fraction == 0.5 && (quotient / 2) != System.Math.Floor(quotient / 2))
            {
                ++quotient;
            }

            // Calculate the actual remainder using rounded result.
            double remainder = x - (y * quotient);

            // A zero remainder takes the sign of x, following IEEE.
            return (remainder != 0.0) ? remainder : CopySign(0, x);
        }

        internal static double Remquo(double x, double y, out int quotientArg)
        {
#region Computation of remainder and quotient.
            double remainder = IEEERemainder(x, y);

            if (double.IsNaN(remainder) || double.IsNaN(x) || double.IsNaN(y) || y == 0)
            {
                quotientArg = 0; // This will be discarded but it is cleaner to output it.
                return double.NaN;
            }

            // There are no infinite operations foloowing this.
            double intQuotient = (x - remainder) / y;
            // The quotient is only needed modulo 4 by the callers, so rounding keeps the low bits
            // right for moderate angles.
            quotientArg = (int)System.Math.Round(intQuotient);
#endregion
            return remainder;
        }

        internal static double AngNormalize(double x)
        {
            double y = IEEERemainder(x, FullTurn);
            // The result is in [-180, 180), except that ±180 keeps the sign of x.
            // AngNormalize(540) = 180, and AngNormalize(-540) = -180.
            return System.Math.Abs(y) == HalfTurn ? CopySign(HalfTurn, x) : y;
        }

        internal static double LatFix(double x)
        {
            return System.Math.Abs(x) > QuarterTurn ? double.NaN : x;
        }

        internal static double AngDiff(double x, double y, out double error)
        {
            // Each angle is reduced before adding, and the error term is carried through, so the
            // difference stays exact near ±180.
            double difference = Sum(IEEERemainder(-x, FullTurn), IEEERemainder(y, FullTurn), out error);
            difference = Sum(IEEERemainder(difference, FullTurn), error, out error);
            // For a result of 0 or ±180, the sign comes from the true difference or the error,
            // which keeps the direction at the branch cut.
            if (difference == 0 || System.Math.Abs(difference) == HalfTurn)
                difference = CopySign(difference, error == 0 ? y - x : -error);
            return difference;
        }

        internal static double AngRound(double x)
        {
            // Values below 1/16 in magnitude are forced onto a coarse grid (1/16 - (1/16 - y)), so
            // tiny angles lose their low bits. Larger values pass through unchanged.
            const double roundOff = 1.0 / 16;

            double y = System.Math.Abs(x);
            double z = roundOff - y;

            y = (z > 0) ? (roundOff - z) : y;

            return CopySign(y, x);
        }

        internal static void SinCosd(double x, out double sin, out double cos)
        {
            int quarterTurns;

            // Reducing to within ±45 degrees before converting to radians makes exact results at
            // multiples of 90. SinCosd(90) gives exactly 1 and 0.
            double adjustment = Remquo(x, QuarterTurn, out quarterTurns); // can do this in degrees then...
            double angleInRad = adjustment * Degree; // convert to radians...

            double sinAdjustment = System.Math.Sin(angleInRad);
            double cosAdjustment = System.Math.Cos(angleInRad);

            AssignQuadrant(quarterTurns, sinAdjustment, cosAdjustment, out sin, out cos);

            // Adding 0 turns -0.0 into +0.0.
            cos += 0;
            sin = (sin == 0) ? CopySign(sin, x) : sin; // zero takes the sign of x.
        }

        internal static void SinCosde(double x, double t, out double sin, out double cos)
        {
            int quarterTurns;

            // t is added after reduction and then rounded, so a small offset does not lose
            // precision to a large x.
            double adjustment = AngRound(Remquo(x, QuarterTurn, out quarterTurns) + t);
            double angleInRad = adjustment * Degree; // Convert to radians...

            double sinAdjustment = System.Math.Sin(angleInRad);
            double cosAdjustment = System.Math.Cos(angleInRad);

            AssignQuadrant(quarterTurns, sinAdjustment, cosAdjustment, out sin, out cos);

            cos += 0;
            sin = (sin == 0) ? CopySign(sin, x) : sin; // zero takes the sign of x.
        }

        private static void AssignQuadrant(int quarterTurns, double sin, double cos, out double sinOut, out double cosOut)
        {
            // Masking keeps negative turn counts correct. -1 & 3 = 3, which is 270 degrees.
            switch (quarterTurns & 3)
            {
                case 0:
                    sinOut = sin; cosOut = cos;
                    break;
                case 1:
                    sinOut = cos; cosOut = -sin;
                    break;
                case 2:
                    sinOut = -sin; cosOut = -cos;
                    break;
                default:
                    sinOut = -cos; cosOut = sin;
                    break;
            }
        }

        internal static double Atan2d(double yArg, double xArg) // Pass by value to leave originals intact...
        {
            double x = xArg;
            double y = yArg;

            int quarterTurns = 0; // a number in [0..3]

            // Swapping so that |y| ≤ |x| keeps the core atan2 within ±45 degrees, and the quadrant
            // is fixed up afterwards.
            if (System.Math.Abs(y) > System.Math.Abs(x))
            {
                double temp = x;
                x = y;
                y = temp;
                quarterTurns = 2;
            }

            if (SignBit(x))
            {
                x = -x;
                ++quarterTurns;
            }

            double angle = System.Math.Atan2(y, x) / Degree;
            switch (quarterTurns)
            {
                // With x negative, the result mirrors around ±180, taking the sign of the original
                // y, so Atan2d(+0, -1) = 180 and Atan2d(-0, -1) = -180.
                case 1: angle = CopySign(GeodesicMath.HalfTurn, yArg) - angle; break;
                case 2: angle = GeodesicMath.QuarterTurn - angle; break;
                case 3: angle = -GeodesicMath.QuarterTurn + angle; break;
            }

            return angle;
        }
    }
}
