/*
 * Exercises licence handling in five areas: the process-wide Register with no licence and with
 * trial licences, and Validator on unsigned, foreign, forged and missing licence files. It also
 * covers TrackLibrary.InstallLicense moving earlier licences aside, and how Modules maps a feature
 * code to licensed features. Licence files are written into the user's Personal folder through
 * Home. Tests that change Register reset it through ReloadRegister in a finally block, and the
 * install test deletes the licence folder afterwards, so later tests again see no licence.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using SelnoRa.Framework;
using Xunit;

namespace SelnoRa.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// This is a template licence whose only placeholder is the application name. It carries no
        /// Signature element, so each test decides whether to sign it.
        /// </summary>
        private const string Licence = "<License Application=\"{0}\" Number=\"42\"><Licensee><Name>Anne Smith</Name>" +
            "<ComputerName>FLOATING</ComputerName></Licensee><Features><Feature>ClubTools</Feature></Features>" +
            "<Expires>Permanent</Expires></License>";

        private static string Home(string file)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), file);
        }

        /// <summary>
        /// Register holds one licence state per process: start it again from the licence folder.
        /// </summary>
        private static void ReloadRegister()
        {
            // Register keeps its state in a private static field. A new instance of that field's
            // own type replaces the state wholesale; the true argument allows the type's
            // non-public constructor.
            FieldInfo helper = typeof(Register).GetField("_helper", BindingFlags.NonPublic | BindingFlags.Static);
            helper.SetValue(null, Activator.CreateInstance(helper.FieldType, true));
        }

        [Fact]
        public void RunsUnlicensedWithoutALicence()
        {
            // With no licence installed, the status is Missing, the app code falls back to 1 and
            // IsDemo is true, with a single licensed feature name.
            Assert.Equal(Register.Diagnosis.Missing, Register.Status);
            Assert.Equal(1, Register.AppCode);
            Assert.True(Register.IsDemo);
            Assert.Equal(new[] { "Live Race Editor and Player" }, Modules.CurrentLicensedFeatureNames(Register.AppCode));
        }

        [Fact]
        public void TrialTakesEffectUntilInvalidated()
        {
            try
            {
                Register.InstallTrialLicense(17, "Ann", "Smith", "31-12-2030");
                // A second trial licence installed while one is in effect changes nothing: the
                // code, name and expiry all stay those of the first.
                Register.InstallTrialLicense(3, "Bob", "Jones", "01-01-2031");
                Assert.Equal(Register.Diagnosis.Normal, Register.Status);
                Assert.Equal(17, Register.AppCode);
                Assert.Equal("Ann Smith", Register.Name);
                Assert.Equal("31-12-2030", Register.Expiry);
                Assert.True(Register.IsDemo);

                // Invalidate records the given text as the error and drops the app code back to 1.
                // After that, a new trial is accepted again, as the next install shows.
                Register.Invalidate("Revoked");
                Assert.Equal(Register.Diagnosis.Invalid, Register.Status);
                Assert.Equal("Revoked", Register.Error);
                Assert.Equal(1, Register.AppCode);

                Register.InstallTrialLicense(3, "Bob", "Jones", "01-01-2031");
                Assert.Equal(3, Register.AppCode);
            }
            finally
            {
                ReloadRegister();
            }
            // Once reloaded, the register reports no licence again, which the unlicensed test
            // depends on because the tests run one at a time in any order.
            Assert.Equal(Register.Diagnosis.Missing, Register.Status);
        }

        [Theory]
        [InlineData("Other", "Unsupported license application: Other")]
        [InlineData("SelnoRa", "Signature count not 1, is: 0")]
        public void UnsignedOrForeignLicencesAreInvalid(string application, string error)
        {
            string path = Home("plain.lic");
            // The file is written fresh on each run, overwriting any earlier copy.
            File.WriteAllText(path, string.Format(Licence, application));

            var validator = new Validator(path);

            // For Other, the application error is the one reported even though that file is
            // unsigned too. For SelnoRa, the unsigned file fails on having zero signatures. In
            // both cases the app code stays 1.
            Assert.Equal(Register.Diagnosis.Invalid, validator.Status);
            Assert.Equal(error, validator.Error);
            Assert.Equal(1, validator.AppCode);
        }

        [Fact]
        public void ForgedSignatureIsInvalid()
        {
            // PreserveWhitespace keeps the text exactly as signed, since any change to the
            // whitespace would alter the digest.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(string.Format(Licence, "SelnoRa"));
            // A freshly generated 1024-bit RSA key makes a well-formed signature that the
            // validator still does not accept.
            var signed = new SignedXml(document) { SigningKey = new RSACryptoServiceProvider(1024) };
            var reference = new Reference("");
            // The empty URI makes the reference cover the whole document. The enveloped transform
            // leaves the Signature element out of the digest, so appending that element afterwards
            // keeps the digest valid.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signed.GetXml(), true));
            string path = Home("forged.lic");
            document.Save(path);

            var validator = new Validator(path);

            Assert.Equal(Register.Diagnosis.Invalid, validator.Status);
            Assert.Equal("Signature failed check", validator.Error);
            Assert.Equal(1, validator.AppCode);
            // A failed signature leaves the name blank and makes reading the expiry date throw
            // instead of returning a value.
            Assert.Equal(string.Empty, validator.Name.Trim());
            Assert.Throws<InvalidDataException>(() => validator.ExpiryDate);
        }

        [Fact]
        public void MissingFileIsInvalid()
        {
            var validator = new Validator(Home("none.lic"));

            Assert.Equal(Register.Diagnosis.Invalid, validator.Status);
            // A missing file is reported through an error text that starts with Exception, not
            // through a thrown exception.
            Assert.StartsWith("Exception ", validator.Error);
        }

        [Fact]
        public void InstallLicenseArchivesTheEarlierOnes()
        {
            string old = Path.Combine(TrackLibrary.LicenseDir, "old.lic");
            string text = Home("licence.txt");
            string lic = Home("new.lic");
            File.WriteAllText(old, "old");
            File.WriteAllText(text, "text");
            File.WriteAllText(lic, "new");
            try
            {
                // A .txt file and a file that does not exist are both refused with
                // InvalidOperationException, and the existing licence stays in place.
                Assert.Throws<InvalidOperationException>(() => TrackLibrary.InstallLicense(text));
                Assert.Throws<InvalidOperationException>(() => TrackLibrary.InstallLicense(Home("none.lic")));
                Assert.True(File.Exists(old));

                // Installing a .lic moves the earlier licence, content intact, into the save
                // subfolder, then copies the new file in under its own name.
                TrackLibrary.InstallLicense(lic);

                Assert.False(File.Exists(old));
                Assert.Equal("old", File.ReadAllText(Path.Combine(TrackLibrary.LicenseDir, "save", "old.lic")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(TrackLibrary.LicenseDir, "new.lic")));
            }
            finally
            {
                // Removes the whole licence folder, save subfolder included, so later tests see no
                // licence.
                Directory.Delete(TrackLibrary.LicenseDir, true);
            }
        }

        [Theory]
        [InlineData(1 << 5, new[] { false, false, true, false, true, false })]
        [InlineData(1 << 4, new[] { false, true, false, false, false, true })]
        [InlineData((1 << 6) | (1 << 1) | 1, new[] { true, false, false, true, false, true })]
        public void LicensedFeaturesIncludeTheImpliedOnes(int code, bool[] expected)
        {
            // Each code yields six flags. A single bit such as 1 << 5 turns on two of them, so one
            // feature can bring others with it.
            Assert.Equal(expected, Modules.CurrentLicensedFeatures(code));
        }

        [Fact]
        public void CurrentFeaturesLeaveOutTheSupersededOnes()
        {
            // Six features are current, in this order; superseded ones are absent from the list.
            Assert.Equal(new[] { Modules.Feature.Base, Modules.Feature.EventEditor, Modules.Feature.ClubTools,
                Modules.Feature.NavigationRally, Modules.Feature.RaceReports, Modules.Feature.TrackLoader }, Modules.CurrentFeatures);
        }
    }
}
