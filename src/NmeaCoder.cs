/*
 * Builds and parses NMEA-style sentences in the form $body*HH. HH is the XOR of every ASCII byte
 * of the body, written as two uppercase hex digits. Encode joins an id and its fields with commas
 * and appends the checksum. Decode splits a sentence back into a command, or into an id and
 * fields, and reports whether the checksum matched.
 */
using System;
using System.Text;

namespace SelnoRa.Framework
{
    public static class NmeaCoder
    {
        // check sum is two hex digits
        public static String Encode(String cmd)
        {
            StringBuilder sb = new StringBuilder(128);

            sb.Append('$');
            sb.Append(cmd);

            // AppendCksum reads the body back out of the builder, so it must run after the whole
            // body has been appended.
            AppendCksum(sb);

            return sb.ToString();
        }

        // checksum is two hex digits
        public static String Encode(String id, String[] parms)
        {
            StringBuilder sb = new StringBuilder(128);

            sb.Append('$');
            sb.Append(id);

            foreach (string p in parms)
            {
                sb.Append(',');
                sb.Append(p);
            }

            AppendCksum(sb);

            return sb.ToString();
        }

        // Returns true if the sentence has a valid checksum
        public static bool Decode(ref String sentence, out String id, out String[] parms)
        {
            // parms starts out empty so that a sentence with no comma still returns a usable
            // array.
            parms = new String[] { };

            string cmd;
            bool rc = Decode(ref sentence, out cmd);

            // The id is everything before the first comma. For example, "GPRMC,a,b" gives id
            // "GPRMC" and parms ["a","b"].
            int ix = cmd.IndexOf(',');
            if (-1 == ix)
            {
                id = cmd;
                return rc;
            }

            id = cmd.Substring(0, ix);
            cmd = cmd.Substring(ix + 1);
            parms = cmd.Split(',');

            return rc;
        }

        // Returns true if the sentence has a valid checksum
        public static bool Decode(ref String sentence, out String cmd)
        {
            if (0 == sentence.Length)
            {
                cmd = String.Empty;
                return false;
            }

            // A leading '$' is optional and is not part of the checksummed body.
            int start = ('$' == sentence[0]) ? 1 : 0;

            int ix = sentence.LastIndexOf('*');
            // At least two characters must follow the last '*'. Otherwise cmd is everything after
            // any '$' and the result is false.
            if (-1 == ix || sentence.Length < (ix + 3))
            {
                cmd = sentence.Substring(start);
                return false;
            }

            cmd = sentence.Substring(start, ix - start);
            byte csum = CheckSumXor(ref cmd);

            string cksum_str = csum.ToString("X2");

            // The comparison is case-sensitive against uppercase hex, so a lowercase checksum such
            // as "*4f" fails even when its value matches.
            if (cksum_str != sentence.Substring(ix + 1, 2))
                return false;

            return true;
        }

        private static void AppendCksum(StringBuilder sb)
        {
            sb.Append('*');

            // The builder now holds '$', the body and '*', so skipping the first character and
            // taking Length - 2 characters yields exactly the body.
            string tmp = sb.ToString(1, sb.Length - 2);
            byte csum = CheckSumXor(ref tmp);
            sb.Append(csum.ToString("X2"));
        }

        /// <summary>
        /// XOR of zero bytes is 0, so an empty body gives checksum 0.
        /// </summary>
        public static byte CheckSumXor(ref String str)
        {
            // convert sentence from ascii to bytes
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            byte[] b = enc.GetBytes(str);

            // xor all bytes to get checksum
            int sum = 0;
            for (int i = 0; i < b.Length; i++)
            {
                sum ^= b[i];
            }
            return (byte)sum;
        }

    }
}
