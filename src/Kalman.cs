/*
 * Runs one or more independent two-state Kalman filters that share a single KalmanSettings.
 * KalmanFilter holds an array of KalmanModel, each with a state vector x and a 2×2 covariance P,
 * and forwards Predict, Correct, Get and Set to one model by index or to a run of models beginning
 * at start. A caller alternates Predict, which advances by a time step with an optional input per
 * model, and Correct, which folds in a measurement of the first state, then reads that first state
 * with Get. Assigning new Settings returns every model to its starting state and covariance.
 */
using System;

namespace SelnoRa.Framework
{
    /// <summary>
    /// Q is the process noise that Predict scales by dt and adds to the covariance; R is the
    /// measurement noise that Correct adds to the innovation variance.
    /// </summary>
    public class KalmanSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// The defaults are written as float literals and widened to double, so they carry float
        /// rounding.
        /// </summary>
        public KalmanSettings()
        {
            Q = new KalmanFilter.Vec2(0.01f, 0.01f);
            R = 0.001f;
        }
        public KalmanSettings(double Q1, double Q2, double R)
        {
            this.Q = new KalmanFilter.Vec2(Q1, Q2);
            this.R = R;
        }

        /// <summary>
        /// Q on a 1..100 scale: the setter clamps and writes the same value to both components, so
        /// 250 becomes 100 and sets Q = (1.0, 1.0), and 0 becomes 1 and sets Q = (0.01, 0.01).
        /// </summary>
        public int ProcessNoise
        {
            // Rounds, so the default Q of 0.01 (a float) reads back as 1.
            get { return (int)Math.Round(Q.x * 100); }
            set 
            {
                int val = Math.Min(Math.Max(value, 1), 100);
                Q.x = Q.y = val / 100f;
            }
        }
        /// <summary>
        /// Same 1..100 scale for R, so 5 sets R = 0.05; the getter rounds R × 100, so the default R
        /// of 0.001 reads back as 0.
        /// </summary>
        public int MeasurementNoise
        {
            get { return (int)Math.Round(R * 100); }
            set
            {
                int val = Math.Min(Math.Max(value, 1), 100);
                R = val / 100.0;
            }
        }
        
        public KalmanFilter.Vec2 Q;
        public double R;
    }

    public class KalmanFilter
    {
        public KalmanFilter()
        {
            settings    = new KalmanSettings();
            pmodels     = null;
            nmodels     = 0;
        }
        /// <summary>
        /// The parameterless constructor creates no models, so the range loops do nothing and the
        /// indexed accessors throw on the null array until models are allocated here.
        /// </summary>
        public KalmanFilter(uint nmodels) : this()
        {
            Init(nmodels);
        }
        private void Init(uint nmodels=1)
        {
            this.nmodels = nmodels;
            this.pmodels = new KalmanModel[nmodels];

            for (int i = 0; i < nmodels; ++i)
                this.pmodels[i] = new KalmanModel();
        }

        public KalmanSettings Settings
        {
            get { return settings; }
            // Reset runs after the assignment, so every model restarts from x = (0, 0) and the
            // starting covariance.
            set { settings = value; Reset(); }
        }

        public void Predict(double dt)
        {
            // A null input array makes each model predict with u = 0.
            PredictMulti(dt, null, nmodels);

        }
        /// <summary>
        /// Model start + i receives input pu[i]; the loop stops after nu or nmodels iterations,
        /// whichever is fewer.
        /// </summary>
        public void PredictMulti(double dt, double[] pu, uint nu, uint start=0)
        {
            for (uint i = 0; i < nu && i < nmodels; ++i)
                pmodels[start + i].Predict(dt, pu == null ? 0 : pu[i], settings.Q);
        }

        /// <summary>
        /// An istate at or above the model count is ignored here, whereas Get and Set index the
        /// array directly and throw for it.
        /// </summary>
        public void Correct(double z, uint istate = 0)
        {
            if (istate < nmodels)
                pmodels[istate].Correct(z, settings.R);
        }
        public void CorrectMulti(double[] pz, uint start=0)
        {
            for (uint i = 0; i < pz.Length && i < nmodels; ++i)
                pmodels[start + i].Correct(pz[i], settings.R);
        }

        public double Get(uint istate=0)
        {
            return pmodels[istate].x[0];
        }
        /// <summary>
        /// The returned array has nx entries; positions past the model count stay 0.
        /// </summary>
        public double[] GetMulti(uint nx, uint start=0)
        {
            double[] px = new double[nx];
            for (uint i = 0; i < nx && i < nmodels; ++i)
                px[i] = pmodels[start + i].x[0];
            return px;
        }

        public void Set(double x, uint istate=0)
        {
            pmodels[istate].x[0] = x;
        }
        public void SetMulti(double[] px, uint start=0)
        {
            for (uint i = 0; i < px.Length && i < nmodels; ++i)
                pmodels[start + i].x[0] = px[i];
        }

        private void Reset()
        {
            for (uint i = 0; i < nmodels; ++i)
                pmodels[i].Reset();
        }
        /// <summary>
        /// Resets the n models from start on; every index from start to start + n − 1 must exist in
        /// the model array.
        /// </summary>
        public void ResetMulti(uint n, uint start=0)
        {
            for (uint i = start; i < (start + n); ++i)
                pmodels[i].Reset();
        }

        public class Vec2
        {
            public double x;
            public double y;
            public Vec2()
            {
                x = 0; y = 0;
            }
            public Vec2(double x, double y)
            {
                this.x = x; this.y = y;
            }

            /// <summary>
            /// Index 0 selects x, and any other index selects y.
            /// </summary>
            public double this[int index]
            {
                get { return index == 0 ? x : y; }
                set { if (index == 0) x = value; else y = value; }
            }

            public Vec2 MultScalar(double scalar)
            {
                return new Vec2(x * scalar, y * scalar);
            }
            public Vec2 Mult(Vec2 other)
            {
                return new Vec2(x * other.x, y * other.y);
            }
            public Vec2 Add(Vec2 other)
            {
                return new Vec2(x + other.x, y + other.y);
            }
        }
        private class Mat2x2
        {
            public double m00;
            public double m01;
            public double m10;
            public double m11;

            public Mat2x2()
            {
                m00 = 0; m01 = 0; m10 = 0; m11 = 0;
            }
            public Mat2x2(double m00, double m01, double m10, double m11)
            {
                this.m00 = m00; this.m01 = m01; this.m10 = m10; this.m11 = m11;
            }

            public Mat2x2 Transposed()
            {
                return new Mat2x2(m00, m10, m01, m11);
            }
            /// <summary>
            /// Adjugate divided by the determinant; a zero determinant yields infinite or NaN
            /// entries from the double division instead of an exception.
            /// </summary>
            public Mat2x2 Inversed()
            {
                double invScalar = 1.0 / (m00 * m11 - m01 * m10);
                return new Mat2x2(m11, -m01, -m10, m00).MultScalar(invScalar);
            }

            public Mat2x2 Mult(Mat2x2 other)
            {
                return new Mat2x2(m00 * other.m00 + m01 * other.m10, m00 * other.m01 + m01 * other.m11,
                                 m10 * other.m00 + m11 * other.m10, m10 * other.m01 + m11 * other.m11);
            }
            public Vec2 MultVec(Vec2 other)
            {
                return new Vec2(m00 * other.x + m01 * other.y, m10 * other.x + m11 * other.y);
            }
            public Mat2x2 MultScalar(double scalar)
            {
                return new Mat2x2(m00 * scalar, m01 * scalar, m10 * scalar, m11 * scalar);
            }

            /// <summary>
            /// Adds other.x to both entries of the first row and other.y to both entries of the
            /// second row.
            /// </summary>
            public Mat2x2 AddVec(Vec2 other)
            {
                return new Mat2x2(m00 + other.x, m01 + other.x, m10 + other.y, m11 + other.y);
            }
            public Mat2x2 AddScalar(double scalar)
            {
                return new Mat2x2(m00 + scalar, m01 + scalar, m10 + scalar, m11 + scalar);
            }
            public Mat2x2 Subtract(Mat2x2 other)
            {
                return new Mat2x2(m00 - other.m00, m01 - other.m01, m10 - other.m10, m11 - other.m11);
            }
        }

        /// <summary>
        /// x[0] is the value Get and Set work on; Predict never changes x[1], which moves only
        /// through the gain in Correct.
        /// </summary>
        private class KalmanModel
        {
            public Vec2 x       = new Vec2();
            public Mat2x2 P     = new Mat2x2();

            public KalmanModel()
            {
                Reset();
            }

            public void Predict(double dt, double u, Vec2 Q)
            {
                // With F = [[1, −dt], [0, 1]] and B = (dt, 0), the first state becomes x0 − dt·x1
                // + dt·u and the second carries over, e.g. x = (10, 2), dt = 0.5, u = 4 gives (11,
                // 2).
                Mat2x2 F = new Mat2x2(1.0, -dt, 0, 1.0);
                Vec2 B = new Vec2(dt, 0);

                // Project the state ahead.
                x = F.MultVec(x).Add(B.MultScalar(u));

                // Project the error covariance ahead.
                var FTranspose = F.Transposed();
                // Covariance becomes F·P·Fᵀ plus Q scaled by dt, added through AddVec.
                P = F.Mult(P).Mult(FTranspose).AddVec(Q.MultScalar(dt));
            }

            public void Correct(double z, double R)
            {
                // H measures the first state only, so S.m00 is the scalar innovation variance.
                Mat2x2 H = new Mat2x2(1.0, 0.0, 0.0, 0.0);
                                                           // Compute the Kalman gain.
                Mat2x2 HTranspose = H.Transposed();
                // AddScalar adds R to all four entries, but only S.m00 = P.m00 + R is read
                // afterwards.
                Mat2x2 S = H.Mult(P).Mult(HTranspose).AddScalar(R);

                double inverseScale = 1.0 / S.m00;
                // P·Hᵀ keeps only P's first column, so the gain is (P.m00, P.m10) / (P.m00 + R);
                // from the reset covariance with R = 0.001 that is about (0.999, −0.999).
                Mat2x2 K = P.Mult(HTranspose).MultScalar(inverseScale); // KalmanGain
                Vec2 KVec = new Vec2(K.m00, K.m10);


                // project error back
                double error = z - x[0];
                // The innovation moves both states: with that gain, z = 5 and x = (0, 0) give x ≈
                // (4.995, −4.995).
                x = x.Add(KVec.MultScalar(error));

                Mat2x2 identity = new Mat2x2(1.0, 0.0, 0.0, 1.0);
                // I − K·H is [[1 − K.m00, 0], [−K.m10, 1]], so P's first row is scaled by 1 −
                // K.m00 and its second row loses K.m10 times the old first row.
                P = identity.Subtract(K.Mult(H)).Mult(P);
            }

            public void Reset()
            {
                x.x = 0; x.y = 0;
                // Unit variances with −1 cross terms, the covariance each model returns to on
                // Reset and on a settings change.
                P.m00 = 1; P.m01 = -1; P.m10 = -1; P.m11 = 1;
            }
        }

        private KalmanSettings settings;
        /// <summary>
        /// One model per filtered value; nmodels mirrors the array length and bounds the range
        /// loops.
        /// </summary>
        private KalmanModel[] pmodels;
        private uint nmodels;
    }
}
