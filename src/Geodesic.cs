using System;

namespace SelnoRa.Framework
{
    /// <summary>
    /// Geodesics on the WGS84 ellipsoid by Karney's method (C. F. F. Karney, Algorithms for
    /// geodesics, J. Geodesy 87, 43-55, 2013): series in the third flattening n to order 6,
    /// Newton's method on lambda12 for the inverse problem and the astroid start for nearly
    /// antipodal points. Angles are in degrees and lengths in metres.
    /// </summary>
    internal static class Geodesic
    {
        private const int Order = 6;
        private const double EquatorialRadius = 6378137.0;
        private const double Flattening = 1 / 298.257223563;

        private static readonly double _f1 = 1 - Flattening;
        private static readonly double _e2 = Flattening * (2 - Flattening);
        private static readonly double _ep2 = _e2 / GeodesicMath.Sq(_f1);
        private static readonly double _n = Flattening / (2 - Flattening);
        private static readonly double _b = EquatorialRadius * _f1;

        private static readonly double _tiny = Math.Sqrt(GeodesicMath.DoubleMin);
        private static readonly double _tol0 = GeodesicMath.DoubleEpsilon;
        private static readonly double _tol1 = 200 * _tol0;
        private static readonly double _tol2 = Math.Sqrt(_tol0);
        private static readonly double _tolb = _tol0 * _tol2;
        private static readonly double _xthresh = 1000 * _tol2;
        private static readonly double _etol2 = 0.1 * _tol2 /
            Math.Sqrt(Math.Max(0.001, Flattening) * Math.Min(1.0, 1 - Flattening / 2) / 2);
        private const int MaxIt1 = 20;
        private const int MaxIt2 = MaxIt1 + GeodesicMath.DoubleMantissaDigits + 10;

        /// <summary>
        /// Coefficients of eps^5 down to eps^0 in A3, each a polynomial in n (eq. 24).
        /// </summary>
        private static readonly double[] _a3x =
        {
            -3.0 / 128,
            -(3 + 2 * _n) / 64,
            -(1 + 3 * _n + _n * _n) / 16,
            -(2 + _n - 3 * _n * _n) / 8,
            -(1 - _n) / 2,
            1
        };

        /// <summary>
        /// C3[l] for l = 1..5 (eq. 25): for each l the coefficients of eps^5 down to eps^l.
        /// </summary>
        private static readonly double[] _c3x =
        {
            3.0 / 128, (5 + 2 * _n) / 128, (3 + 3 * _n - _n * _n) / 64, (1 - _n * _n) / 8, (1 - _n) / 4,
            5.0 / 256, (3 + _n) / 128, (3 - 2 * _n - 3 * _n * _n) / 64, (2 - 3 * _n + _n * _n) / 32,
            7.0 / 512, (9 - 10 * _n) / 384, (5 - 9 * _n + 5 * _n * _n) / 192,
            7.0 / 512, (7 - 14 * _n) / 512,
            21.0 / 2560
        };

        /// <summary>
        /// Distance in metres between two points.
        /// </summary>
        public static double Inverse(double lat1, double lon1, double lat2, double lon2)
        {
            double azi1, azi2;
            return Inverse(lat1, lon1, lat2, lon2, out azi1, out azi2);
        }

        /// <summary>
        /// Distance in metres between two points, with the azimuths (-180 to 180) at both ends.
        /// </summary>
        public static double Inverse(double lat1, double lon1, double lat2, double lon2,
            out double azi1, out double azi2)
        {
            double salp1, calp1, salp2, calp2;
            double s12 = GenInverse(lat1, lon1, lat2, lon2, out salp1, out calp1, out salp2, out calp2);
            azi1 = GeodesicMath.Atan2d(salp1, calp1);
            azi2 = GeodesicMath.Atan2d(salp2, calp2);
            return s12;
        }

        /// <summary>
        /// The point s12 metres from the first along azimuth azi1.
        /// </summary>
        public static void Direct(double lat1, double lon1, double azi1, double s12,
            out double lat2, out double lon2)
        {
            lat1 = GeodesicMath.LatFix(lat1);
            double salp1, calp1;
            GeodesicMath.SinCosd(GeodesicMath.AngRound(GeodesicMath.AngNormalize(azi1)), out salp1, out calp1);

            double sbet1, cbet1;
            GeodesicMath.SinCosd(GeodesicMath.AngRound(lat1), out sbet1, out cbet1);
            sbet1 *= _f1;
            // cbet1 = +epsilon at the poles
            GeodesicMath.Norm(ref sbet1, ref cbet1);
            cbet1 = Math.Max(_tiny, cbet1);

            // sin(alp0) = sin(alp1) cos(bet1)
            double salp0 = salp1 * cbet1;
            double calp0 = GeodesicMath.Hypot(calp1, salp1 * sbet1);
            // tan(bet1) = tan(sig1) cos(alp1), tan(omg1) = sin(alp0) tan(sig1)
            double ssig1 = sbet1, somg1 = salp0 * sbet1;
            double csig1 = sbet1 != 0 || calp1 != 0 ? cbet1 * calp1 : 1;
            double comg1 = csig1;
            GeodesicMath.Norm(ref ssig1, ref csig1);

            double k2 = GeodesicMath.Sq(calp0) * _ep2;
            double eps = k2 / (2 * (1 + Math.Sqrt(1 + k2)) + k2);

            double a1m1 = A1m1f(eps);
            double[] c1a = C1f(eps);
            double b11 = SinSeries(ssig1, csig1, c1a);
            // tau1 = sig1 + B11
            double stau1 = ssig1 * Math.Cos(b11) + csig1 * Math.Sin(b11);
            double ctau1 = csig1 * Math.Cos(b11) - ssig1 * Math.Sin(b11);
            double[] c1pa = C1pf(eps);
            double[] c3a = C3f(eps);
            double a3c = -Flattening * salp0 * A3f(eps);
            double b31 = SinSeries(ssig1, csig1, c3a);

            // The distance is turned into sig12 with the reverted series (eq. 20)
            double tau12 = s12 / (_b * (1 + a1m1));
            double s = Math.Sin(tau12), c = Math.Cos(tau12);
            double b12 = -SinSeries(stau1 * c + ctau1 * s, ctau1 * c - stau1 * s, c1pa);
            double sig12 = tau12 - (b12 - b11);
            double ssig12 = Math.Sin(sig12), csig12 = Math.Cos(sig12);

            // sig2 = sig1 + sig12
            double ssig2 = ssig1 * csig12 + csig1 * ssig12;
            double csig2 = csig1 * csig12 - ssig1 * ssig12;
            // sin(bet2) = cos(alp0) sin(sig2)
            double sbet2 = calp0 * ssig2;
            double cbet2 = GeodesicMath.Hypot(salp0, calp0 * csig2);
            if (cbet2 == 0)
            {
                // salp0 = 0 and csig2 = 0: break the degeneracy
                cbet2 = csig2 = _tiny;
            }

            // tan(omg2) = sin(alp0) tan(sig2)
            double somg2 = salp0 * ssig2, comg2 = csig2;
            double omg12 = Math.Atan2(somg2 * comg1 - comg2 * somg1, comg2 * comg1 + somg2 * somg1);
            double lam12 = omg12 + a3c * (sig12 + (SinSeries(ssig2, csig2, c3a) - b31));
            double lon12 = lam12 / GeodesicMath.Degree;
            lon2 = GeodesicMath.AngNormalize(GeodesicMath.AngNormalize(lon1) + GeodesicMath.AngNormalize(lon12));
            lat2 = GeodesicMath.Atan2d(sbet2, _f1 * cbet2);
        }

        /// <summary>
        /// Solves the inverse problem, returning the distance and the sine and cosine of both
        /// azimuths.
        /// </summary>
        private static double GenInverse(double lat1, double lon1, double lat2, double lon2,
            out double salp1, out double calp1, out double salp2, out double calp2)
        {
            // Longitude difference in [-180, 180] with its rounding error
            double lon12s;
            double lon12 = GeodesicMath.AngDiff(lon1, lon2, out lon12s);
            // Make the longitude difference positive
            int lonsign = GeodesicMath.SignBit(lon12) ? -1 : 1;
            lon12 *= lonsign;
            lon12s *= lonsign;
            double lam12 = lon12 * GeodesicMath.Degree;
            double slam12, clam12;
            GeodesicMath.SinCosde(lon12, lon12s, out slam12, out clam12);
            // The supplementary longitude difference
            lon12s = (GeodesicMath.HalfTurn - lon12) - lon12s;

            // Very close to the equator counts as on it
            lat1 = GeodesicMath.AngRound(GeodesicMath.LatFix(lat1));
            lat2 = GeodesicMath.AngRound(GeodesicMath.LatFix(lat2));
            // The point with the higher absolute latitude becomes point 1
            int swapp = Math.Abs(lat1) < Math.Abs(lat2) || double.IsNaN(lat2) ? -1 : 1;
            if (swapp < 0)
            {
                lonsign *= -1;
                double t = lat1;
                lat1 = lat2;
                lat2 = t;
            }
            // Make lat1 <= -0
            int latsign = GeodesicMath.SignBit(lat1) ? 1 : -1;
            lat1 *= latsign;
            lat2 *= latsign;
            // Now 0 <= lon12 <= 180, -90 <= lat1 <= -0 and lat1 <= lat2 <= -lat1

            double sbet1, cbet1, sbet2, cbet2;
            GeodesicMath.SinCosd(lat1, out sbet1, out cbet1);
            sbet1 *= _f1;
            GeodesicMath.Norm(ref sbet1, ref cbet1);
            cbet1 = Math.Max(_tiny, cbet1);
            GeodesicMath.SinCosd(lat2, out sbet2, out cbet2);
            sbet2 *= _f1;
            GeodesicMath.Norm(ref sbet2, ref cbet2);
            cbet2 = Math.Max(_tiny, cbet2);

            // Force bet2 = +/- bet1 exactly when the difference vanishes
            if (cbet1 < -sbet1)
            {
                if (cbet2 == cbet1)
                {
                    sbet2 = GeodesicMath.CopySign(sbet1, sbet2);
                }
            }
            else if (Math.Abs(sbet2) == -sbet1)
            {
                cbet2 = cbet1;
            }

            double dn1 = Math.Sqrt(1 + _ep2 * GeodesicMath.Sq(sbet1));
            double dn2 = Math.Sqrt(1 + _ep2 * GeodesicMath.Sq(sbet2));

            double sig12, s12x = 0, m12x = 0, m0;
            bool meridian = lat1 == -GeodesicMath.QuarterTurn || slam12 == 0;
            salp2 = calp2 = 0;

            if (meridian)
            {
                // Both ends lie on one full meridian: head to the target longitude, and
                // arrive heading north
                calp1 = clam12;
                salp1 = slam12;
                calp2 = 1;
                salp2 = 0;
                // tan(bet) = tan(sig) cos(alp)
                double ssig1 = sbet1, csig1 = calp1 * cbet1;
                double ssig2 = sbet2, csig2 = calp2 * cbet2;
                sig12 = Math.Atan2(Math.Max(0.0, csig1 * ssig2 - ssig1 * csig2) + 0.0,
                    csig1 * csig2 + ssig1 * ssig2);
                Lengths(_n, sig12, ssig1, csig1, dn1, ssig2, csig2, dn2, out s12x, out m12x, out m0);
                // A meridian longer than half way round (m12 < 0) is not the shortest path
                if (sig12 < 1 || m12x >= 0)
                {
                    if (sig12 < 3 * _tiny || (sig12 < _tol0 && (s12x < 0 || m12x < 0)))
                    {
                        sig12 = m12x = s12x = 0;
                    }
                    s12x *= _b;
                }
                else
                {
                    meridian = false;
                }
            }
            else
            {
                salp1 = calp1 = 0;
            }

            if (!meridian && sbet1 == 0 && lon12s >= Flattening * GeodesicMath.HalfTurn)
            {
                // The geodesic runs along the equator
                calp1 = calp2 = 0;
                salp1 = salp2 = 1;
                s12x = EquatorialRadius * lam12;
            }
            else if (!meridian)
            {
                double dnm;
                sig12 = InverseStart(sbet1, cbet1, dn1, sbet2, cbet2, dn2, lam12, slam12, clam12,
                    out salp1, out calp1, ref salp2, ref calp2, out dnm);

                if (sig12 >= 0)
                {
                    // Short lines: InverseStart has set salp2, calp2 and dnm
                    s12x = sig12 * _b * dnm;
                }
                else
                {
                    // Newton's method on lambda12(alp1) - lam12 = 0, keeping a bracket
                    // (alp1a, alp1b) of the single root in (0, pi) and bisecting it whenever a
                    // Newton step would leave it
                    double ssig1 = 0, csig1 = 0, ssig2 = 0, csig2 = 0, eps = 0;
                    double salp1a = _tiny, calp1a = 1, salp1b = _tiny, calp1b = -1;
                    bool tripn = false, tripb = false;
                    for (int numit = 0; ; ++numit)
                    {
                        double dv;
                        double v = Lambda12(sbet1, cbet1, dn1, sbet2, cbet2, dn2, salp1, calp1,
                            slam12, clam12, out salp2, out calp2, out sig12,
                            out ssig1, out csig1, out ssig2, out csig2, out eps, numit < MaxIt1, out dv);
                        // The reversed test lets NaN out
                        if (tripb || !(Math.Abs(v) >= (tripn ? 8 : 1) * _tol0) || numit == MaxIt2)
                        {
                            break;
                        }
                        if (v > 0 && (numit > MaxIt1 || calp1 / salp1 > calp1b / salp1b))
                        {
                            salp1b = salp1;
                            calp1b = calp1;
                        }
                        else if (v < 0 && (numit > MaxIt1 || calp1 / salp1 < calp1a / salp1a))
                        {
                            salp1a = salp1;
                            calp1a = calp1;
                        }
                        if (numit < MaxIt1 && dv > 0)
                        {
                            double dalp1 = -v / dv;
                            if (Math.Abs(dalp1) < Math.PI)
                            {
                                double sdalp1 = Math.Sin(dalp1), cdalp1 = Math.Cos(dalp1);
                                double nsalp1 = salp1 * cdalp1 + calp1 * sdalp1;
                                if (nsalp1 > 0)
                                {
                                    calp1 = calp1 * cdalp1 - salp1 * sdalp1;
                                    salp1 = nsalp1;
                                    GeodesicMath.Norm(ref salp1, ref calp1);
                                    // Near the root the slope may vanish, so converge on
                                    // epsilon rather than its square root
                                    tripn = Math.Abs(v) <= 16 * _tol0;
                                    continue;
                                }
                            }
                        }
                        // Bisect the bracket
                        salp1 = (salp1a + salp1b) / 2;
                        calp1 = (calp1a + calp1b) / 2;
                        GeodesicMath.Norm(ref salp1, ref calp1);
                        tripn = false;
                        tripb = Math.Abs(salp1a - salp1) + (calp1a - calp1) < _tolb ||
                            Math.Abs(salp1 - salp1b) + (calp1 - calp1b) < _tolb;
                    }
                    Lengths(eps, sig12, ssig1, csig1, dn1, ssig2, csig2, dn2, out s12x, out m12x, out m0);
                    s12x *= _b;
                }
            }

            // Undo the swaps and sign changes
            if (swapp < 0)
            {
                double t = salp1;
                salp1 = salp2;
                salp2 = t;
                t = calp1;
                calp1 = calp2;
                calp2 = t;
            }
            salp1 *= swapp * lonsign;
            calp1 *= swapp * latsign;
            salp2 *= swapp * lonsign;
            calp2 *= swapp * latsign;

            // Adding 0 turns -0 into 0
            return 0.0 + s12x;
        }

        /// <summary>
        /// The spherical starting guess for alp1, or the astroid one near the antipode (sec. 5).
        /// Returns sig12 with salp2, calp2 and dnm set for very short lines, else -1.
        /// </summary>
        private static double InverseStart(double sbet1, double cbet1, double dn1,
            double sbet2, double cbet2, double dn2, double lam12, double slam12, double clam12,
            out double salp1, out double calp1, ref double salp2, ref double calp2, out double dnm)
        {
            double sig12 = -1;
            // bet12 = bet2 - bet1 in [0, pi); bet12a = bet2 + bet1 in (-pi, 0]
            double sbet12 = sbet2 * cbet1 - cbet2 * sbet1;
            double cbet12 = cbet2 * cbet1 + sbet2 * sbet1;
            double sbet12a = sbet2 * cbet1 + cbet2 * sbet1;
            bool shortline = cbet12 >= 0 && sbet12 < 0.5 && cbet2 * lam12 < 0.5;
            double somg12, comg12;
            dnm = 1;
            if (shortline)
            {
                double sbetm2 = GeodesicMath.Sq(sbet1 + sbet2);
                sbetm2 /= sbetm2 + GeodesicMath.Sq(cbet1 + cbet2);
                dnm = Math.Sqrt(1 + _ep2 * sbetm2);
                double omg12 = lam12 / (_f1 * dnm);
                somg12 = Math.Sin(omg12);
                comg12 = Math.Cos(omg12);
            }
            else
            {
                somg12 = slam12;
                comg12 = clam12;
            }

            salp1 = cbet2 * somg12;
            calp1 = comg12 >= 0
                ? sbet12 + cbet2 * sbet1 * GeodesicMath.Sq(somg12) / (1 + comg12)
                : sbet12a - cbet2 * sbet1 * GeodesicMath.Sq(somg12) / (1 - comg12);

            double ssig12 = GeodesicMath.Hypot(salp1, calp1);
            double csig12 = sbet1 * sbet2 + cbet1 * cbet2 * comg12;

            if (shortline && ssig12 < _etol2)
            {
                // Really short lines
                salp2 = cbet1 * somg12;
                calp2 = sbet12 - cbet1 * sbet2 *
                    (comg12 >= 0 ? GeodesicMath.Sq(somg12) / (1 + comg12) : 1 - comg12);
                GeodesicMath.Norm(ref salp2, ref calp2);
                sig12 = Math.Atan2(ssig12, csig12);
            }
            else if (csig12 >= 0 || ssig12 >= 6 * _n * Math.PI * GeodesicMath.Sq(cbet1))
            {
                // The spherical guess is good enough
            }
            else
            {
                // Nearly antipodal: scale to x, y where the antipode is the origin and the
                // singular point is y = 0, x = -1
                double lam12x = Math.Atan2(-slam12, -clam12); // lam12 - pi
                double k2 = GeodesicMath.Sq(sbet1) * _ep2;
                double eps = k2 / (2 * (1 + Math.Sqrt(1 + k2)) + k2);
                double lamscale = Flattening * cbet1 * A3f(eps) * Math.PI;
                double betscale = lamscale * cbet1;
                double x = lam12x / lamscale;
                double y = sbet12a / betscale;

                if (y > -_tol1 && x > -1 - _xthresh)
                {
                    // Strip near the cut
                    salp1 = Math.Min(1.0, -x);
                    calp1 = -Math.Sqrt(1 - GeodesicMath.Sq(salp1));
                }
                else
                {
                    // Estimate omg12 from the astroid, then alp1 by the spherical formula
                    double k = Astroid(x, y);
                    double omg12a = lamscale * (-x * k / (1 + k));
                    somg12 = Math.Sin(omg12a);
                    comg12 = -Math.Cos(omg12a);
                    salp1 = cbet2 * somg12;
                    calp1 = sbet12a - cbet2 * sbet1 * GeodesicMath.Sq(somg12) / (1 - comg12);
                }
            }
            // The reversed test lets NaN through
            if (!(salp1 <= 0))
            {
                GeodesicMath.Norm(ref salp1, ref calp1);
            }
            else
            {
                salp1 = 1;
                calp1 = 0;
            }
            return sig12;
        }

        /// <summary>
        /// lambda12 for a trial alp1 (eqs. 5-8 and 23), with its derivative (eq. 38) when diffp.
        /// </summary>
        private static double Lambda12(double sbet1, double cbet1, double dn1,
            double sbet2, double cbet2, double dn2, double salp1, double calp1,
            double slam120, double clam120, out double salp2, out double calp2, out double sig12,
            out double ssig1, out double csig1, out double ssig2, out double csig2,
            out double eps, bool diffp, out double dlam12)
        {
            if (sbet1 == 0 && calp1 == 0)
            {
                // Break the degeneracy of the equatorial line
                calp1 = -_tiny;
            }

            double salp0 = salp1 * cbet1;
            double calp0 = GeodesicMath.Hypot(calp1, salp1 * sbet1);

            ssig1 = sbet1;
            double somg1 = salp0 * sbet1;
            csig1 = calp1 * cbet1;
            double comg1 = csig1;
            GeodesicMath.Norm(ref ssig1, ref csig1);

            // Keep the symmetry when abs(bet2) = -bet1
            salp2 = cbet2 != cbet1 ? salp0 / cbet2 : salp1;
            calp2 = cbet2 != cbet1 || Math.Abs(sbet2) != -sbet1
                ? Math.Sqrt(GeodesicMath.Sq(calp1 * cbet1) + (cbet1 < -sbet1
                    ? (cbet2 - cbet1) * (cbet1 + cbet2)
                    : (sbet1 - sbet2) * (sbet1 + sbet2))) / cbet2
                : Math.Abs(calp1);

            ssig2 = sbet2;
            double somg2 = salp0 * sbet2;
            csig2 = calp2 * cbet2;
            double comg2 = csig2;
            GeodesicMath.Norm(ref ssig2, ref csig2);

            // sig12 = sig2 - sig1 and omg12 = omg2 - omg1, both in [0, pi]
            sig12 = Math.Atan2(Math.Max(0.0, csig1 * ssig2 - ssig1 * csig2) + 0.0,
                csig1 * csig2 + ssig1 * ssig2);
            double somg12 = Math.Max(0.0, comg1 * somg2 - somg1 * comg2) + 0.0;
            double comg12 = comg1 * comg2 + somg1 * somg2;
            // eta = omg12 - lam120
            double eta = Math.Atan2(somg12 * clam120 - comg12 * slam120,
                comg12 * clam120 + somg12 * slam120);

            double k2 = GeodesicMath.Sq(calp0) * _ep2;
            eps = k2 / (2 * (1 + Math.Sqrt(1 + k2)) + k2);
            double[] c3a = C3f(eps);
            double b312 = SinSeries(ssig2, csig2, c3a) - SinSeries(ssig1, csig1, c3a);
            double lam12 = eta - Flattening * A3f(eps) * salp0 * (sig12 + b312);

            dlam12 = 0;
            if (diffp)
            {
                if (calp2 == 0)
                {
                    dlam12 = -2 * _f1 * dn1 / sbet1;
                }
                else
                {
                    double s12b, m0;
                    Lengths(eps, sig12, ssig1, csig1, dn1, ssig2, csig2, dn2, out s12b, out dlam12, out m0);
                    dlam12 *= _f1 / (calp2 * cbet2);
                }
            }
            return lam12;
        }

        /// <summary>
        /// Distance s12b and reduced length m12b, both divided by b, and the secular
        /// coefficient m0 of the reduced length (eqs. 39-41).
        /// </summary>
        private static void Lengths(double eps, double sig12,
            double ssig1, double csig1, double dn1, double ssig2, double csig2, double dn2,
            out double s12b, out double m12b, out double m0)
        {
            double a1 = A1m1f(eps);
            double[] c1a = C1f(eps);
            double a2 = A2m1f(eps);
            double[] c2a = C2f(eps);
            m0 = a1 - a2;
            a1 = 1 + a1;
            a2 = 1 + a2;
            double b1 = SinSeries(ssig2, csig2, c1a) - SinSeries(ssig1, csig1, c1a);
            double b2 = SinSeries(ssig2, csig2, c2a) - SinSeries(ssig1, csig1, c2a);
            s12b = a1 * (sig12 + b1);
            double j12 = m0 * sig12 + (a1 * b1 - a2 * b2);
            // The parentheses keep the cancellation exact for coincident points
            m12b = dn2 * (csig1 * ssig2) - dn1 * (ssig1 * csig2) - csig1 * csig2 * j12;
        }

        /// <summary>
        /// Positive root k of k^4 + 2k^3 - (x^2 + y^2 - 1)k^2 - 2y^2 k - y^2 = 0 (eq. 55).
        /// </summary>
        private static double Astroid(double x, double y)
        {
            double p = GeodesicMath.Sq(x);
            double q = GeodesicMath.Sq(y);
            double r = (p + q - 1) / 6;
            if (q == 0 && r <= 0)
            {
                // y = 0 with |x| <= 1
                return 0;
            }
            // s and t are multiplied by r^3 and r so that r = 0 does not divide by zero
            double bigS = p * q / 4;
            double r2 = GeodesicMath.Sq(r);
            double r3 = r * r2;
            // Zero on the evolute p^(1/3) + q^(1/3) = 1
            double disc = bigS * (bigS + 2 * r3);
            double u = r;
            if (disc >= 0)
            {
                double t3 = bigS + r3;
                // The sign of the root that maximises abs(T3) avoids cancellation
                t3 += t3 < 0 ? -Math.Sqrt(disc) : Math.Sqrt(disc);
                double t = GeodesicMath.Cbrt(t3);
                u += t + (t != 0 ? r2 / t : 0);
            }
            else
            {
                // T is complex, but u stays real
                double ang = Math.Atan2(Math.Sqrt(-disc), -(bigS + r3));
                u += 2 * r * Math.Cos(ang / 3);
            }
            double v = Math.Sqrt(GeodesicMath.Sq(u) + q);
            double uv = u < 0 ? q / (v - u) : u + v;
            double w = (uv - q) / (2 * v);
            return uv / (Math.Sqrt(uv + GeodesicMath.Sq(w)) + w);
        }

        /// <summary>
        /// Sum of c[l] sin(2 l sigma) for l = 1 .. c.Length - 1 by Clenshaw summation; c[0] is
        /// unused.
        /// </summary>
        private static double SinSeries(double sinx, double cosx, double[] c)
        {
            double ar = 2 * (cosx - sinx) * (cosx + sinx); // 2 cos(2 sigma)
            double y0 = 0, y1 = 0;
            for (int l = c.Length - 1; l > 0; --l)
            {
                double y = ar * y0 - y1 + c[l];
                y1 = y0;
                y0 = y;
            }
            return 2 * sinx * cosx * y0; // sin(2 sigma) y0
        }

        /// <summary>
        /// A1 - 1 (eq. 17).
        /// </summary>
        private static double A1m1f(double eps)
        {
            double eps2 = GeodesicMath.Sq(eps);
            double t = eps2 * (64 + eps2 * (4 + eps2)) / 256;
            return (t + eps) / (1 - eps);
        }

        /// <summary>
        /// C1[l] (eq. 18).
        /// </summary>
        private static double[] C1f(double eps)
        {
            double e2 = GeodesicMath.Sq(eps);
            return Powers(eps, new[]
            {
                0,
                (-16 + e2 * (6 - e2)) / 32,
                (-128 + e2 * (64 - 9 * e2)) / 2048,
                (-16 + 9 * e2) / 768,
                (-5 + 3 * e2) / 512,
                -7.0 / 1280,
                -7.0 / 2048
            });
        }

        /// <summary>
        /// C1'[l], the reverted series (eq. 21).
        /// </summary>
        private static double[] C1pf(double eps)
        {
            double e2 = GeodesicMath.Sq(eps);
            return Powers(eps, new[]
            {
                0,
                (768 + e2 * (-432 + 205 * e2)) / 1536,
                (3840 + e2 * (-4736 + 4005 * e2)) / 12288,
                (116 - 225 * e2) / 384,
                (2695 - 7173 * e2) / 7680,
                3467.0 / 7680,
                38081.0 / 61440
            });
        }

        /// <summary>
        /// A2 - 1 (eq. 42).
        /// </summary>
        private static double A2m1f(double eps)
        {
            double eps2 = GeodesicMath.Sq(eps);
            double t = -eps2 * (192 + eps2 * (28 + 11 * eps2)) / 256;
            return (t - eps) / (1 + eps);
        }

        /// <summary>
        /// C2[l] (eq. 43).
        /// </summary>
        private static double[] C2f(double eps)
        {
            double e2 = GeodesicMath.Sq(eps);
            return Powers(eps, new[]
            {
                0,
                (16 + e2 * (2 + e2)) / 32,
                (384 + e2 * (64 + 35 * e2)) / 2048,
                (80 + 15 * e2) / 768,
                (35 + 7 * e2) / 512,
                63.0 / 1280,
                77.0 / 2048
            });
        }

        /// <summary>
        /// A3 (eq. 24).
        /// </summary>
        private static double A3f(double eps)
        {
            return GeodesicMath.PolyVal(Order - 1, _a3x, 0, eps);
        }

        /// <summary>
        /// C3[l] (eq. 25).
        /// </summary>
        private static double[] C3f(double eps)
        {
            double[] c = new double[Order];
            double mult = 1;
            int offset = 0;
            for (int l = 1; l < Order; ++l)
            {
                int m = Order - l - 1;
                mult *= eps;
                c[l] = mult * GeodesicMath.PolyVal(m, _c3x, offset, eps);
                offset += m + 1;
            }
            return c;
        }

        /// <summary>
        /// Multiplies c[l] by eps^l.
        /// </summary>
        private static double[] Powers(double eps, double[] c)
        {
            double mult = 1;
            for (int l = 1; l < c.Length; ++l)
            {
                mult *= eps;
                c[l] *= mult;
            }
            return c;
        }
    }
}
