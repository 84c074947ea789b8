/*
 * Reads signed XML license files and exposes the registrant details and feature code they grant.
 * The parameterless constructor runs Reregister, which resets the registrant fields, codes and
 * diagnosis, then tries the *.lic files it finds one by one. The file constructor runs Register2
 * on a single file. Register2 checks the application attribute and exactly one XML signature
 * against an embedded RSA public key. It then reads the licensee, feature and expiry elements and
 * checks expiry and machine name, and only a Normal outcome copies the collected feature mask into
 * AppCode. InstallTrialLicense can grant a code only while AppCode is still 1, and Invalidate puts
 * it back to 1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace SelnoRa.Framework
{

    /// <summary>
    /// Helper to the Register class.
    /// </summary>    
    class RegisterHelper
    {
        /// <summary>
        /// Marker compared with _computerName: a license whose ComputerName equals it, or no
        /// license at all, counts as a demo.
        /// </summary>
        private readonly string _demo = "DEMO";
        /// <summary>
        /// A ComputerName equal to this marker skips the machine-name check in Register2.
        /// </summary>
        private readonly string _floating = "FLOATING";
        private string _firstName = string.Empty;
        private string _lastName = string.Empty;
        private string _street = string.Empty;
        private string _city = string.Empty;
        private string _zip = string.Empty;
        private string _country = string.Empty;
        /// <summary>
        /// Starts as the demo marker, so IsDemo is true before any file has been read.
        /// </summary>
        private string _computerName = "DEMO";
        private string _expiry = string.Empty;
        private string _email = string.Empty;
        private string _license = string.Empty;
        private string _error = string.Empty;
        /// <summary>
        /// Feature bit mask collected while reading a file; Register2 seeds it from _appCode and
        /// ORs in one bit for each recognised feature name.
        /// </summary>
        private int _rawAppCode = 1;
        /// <summary>
        /// Effective code, where 1 means nothing has been granted; it changes only in Register2 on
        /// a Normal outcome, in InstallTrialLicenseImpl while it is 1, and in Invalidate.
        /// </summary>
        private int _appCode = 1;
        private Register.Diagnosis _diagnosis = Register.Diagnosis.Missing;

        public RegisterHelper()
        {
            // Searches the license directories and stops at the first file that does not end
            // Invalid.
            Reregister();
        }

        /// <summary>
        /// On demand registration, for a specified file.
        /// </summary>    
        public RegisterHelper(string file)
        {
            // Fields keep their initializer values here rather than being reset by Reregister, so
            // a failed file leaves empty registrant data and AppCode 1.
            Register2(file);
        }

        /// <summary>
        /// Identifies user.
        /// </summary>
        public string Id
        {
            get { return _license; }
        }

        /// <summary>
        /// Raw application code from the file.
        /// </summary>
        public int RawAppCode
        {
            get { return _rawAppCode; }
        }

        /// <summary>
        /// App code from registration, coloured by install status.
        /// </summary>
        public int AppCode
        {
            get { return _appCode; }
        }

        /// <summary>
        /// Whether registered or not.
        /// </summary>
        public Register.Diagnosis Status
        {
            get { return _diagnosis; }
        }

        /// <summary>
        /// Error text from registration.
        /// </summary>
        public string Error
        {
            get { return _error; }
        }

        /// <summary>
        /// Name of registrant.
        /// </summary>
        public string Name
        {
            // With both parts empty this returns a single space.
            get { return _firstName + " " + _lastName; }
        }

        /// <summary>
        /// First name of registrant.
        /// </summary>
        public string FirstName
        {
            get { return _firstName; }
        }

        /// <summary>
        /// Last name of registrant.
        /// </summary>
        public string LastName
        {
            get { return _lastName; }
        }

        /// <summary>
        /// Street of registrant.
        /// </summary>
        public string Street
        {
            get { return _street; }
        }

        /// <summary>
        /// City of registrant.
        /// </summary>
        public string City
        {
            get { return _city; }
        }

        /// <summary>
        /// Postal code of registrant.
        /// </summary>
        public string Zip
        {
            get { return _zip; }
        }

        /// <summary>
        /// Country of registrant.
        /// </summary>
        public string Country
        {
            get { return _country; }
        }

        /// <summary>
        /// Email of registrant.
        /// </summary>
        public string Email
        {
            get { return _email; }
        }

        /// <summary>
        /// Current registrant.
        /// </summary>
        public string Computer
        {
            get { return _computerName; }
        }

        /// <summary>
        /// Demo registration.
        /// </summary>
        public bool IsDemo
        {
            // True after a trial install, or when the license names the demo marker as its
            // computer.
            get { return _computerName == _demo; }
        }

        /// <summary>
        /// Expiry String
        /// </summary>
        public string Expiry
        {
            get { return _expiry; }
        }

        /// <summary>
        /// Install a temporary license.
        /// </summary>
        /// <param name="appCode">Demo App code.</param>
        /// <param name="firstName">First name of registrant.</param>
        /// <param name="lastName">Last name of registrant.</param>
        /// <param name="expiry">Expiry date.</param>
        public void InstallTrialLicense(int appCode, string firstName, 
            string lastName, string expiry)
        {
            InstallTrialLicenseImpl(appCode, firstName, lastName, expiry);
        }

        /// <summary>
        /// Indicates if expiry is a permanent license.
        /// </summary>
        public bool IsPermanent
        {
            // Exact, case-sensitive comparison with the text of the Expires element.
            get { return _expiry == "Permanent"; }
        }

        /// <summary>
        /// Get the expiry date as DateTime. Don't get this property 
        /// if the license is a permanent license.
        /// </summary>
        public DateTime ExpiryDate
        {
            get
            {
                if (IsPermanent)
                {
                    throw new InvalidOperationException("Attempt to extract " +
                        "expiry date from a Permanent license");
                }

                DateTime expiry;
                // Both formats are day-first, with either an abbreviated month name or a two-digit
                // month, parsed with the invariant culture's date format.
                string[] formats = new string[] { "dd-MMM-yyyy", "dd-MM-yyyy" };
                if (!DateTime.TryParseExact(_expiry, formats, TtMath.DateTimeFormat,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces, out expiry))
                {
                    // An empty expiry, for example from a file with no Expires element, also ends
                    // here.
                    throw new InvalidDataException("Cannot parse expiry date '"
                        + _expiry + "' invalid format");
                }
                return expiry;
            }
        }

        /// <summary>
        /// External invalidation.
        /// </summary>
        public void Invalidate(string reason)
        {
            // Because AppCode returns to 1, a later InstallTrialLicense call can still succeed.
            _appCode = 1;
            _diagnosis = Register.Diagnosis.Invalid;
            _error = reason;
        }

        /// <summary>
        /// Check for registration expired.
        /// </summary>
        private bool CheckExpired()
        {
            if (!IsPermanent)
            {
                DateTime expiry;
                string[] formats = new string[] { "dd-MMM-yyyy", "dd-MM-yyyy" };
                // An unparseable or empty expiry counts as expired, and so does any date at or
                // before the current UTC time; a parsed date has no time part, so it already
                // counts as expired at the start of that day.
                if (!DateTime.TryParseExact(_expiry, formats, TtMath.DateTimeFormat, 
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces, out expiry) ||
                    expiry <= DateTime.UtcNow)
                {
                    // Only the diagnosis changes; Register2 returns right after this, so AppCode
                    // is not updated from the file.
                    _diagnosis = Register.Diagnosis.Expired;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Install this application in trial mode.
        /// </summary>
        /// <param name="appCode">Trial App code.</param>
        /// <param name="firstName">First name of registrant.</param>
        /// <param name="lastName">Last name of registrant.</param>
        /// <param name="expiry">Expiry date.</param>
        private void InstallTrialLicenseImpl(int appCode, string firstName, 
            string lastName, string expiry)
        {
            // A Normal license whose feature mask differs from 1 blocks the trial, but a license
            // that granted no features leaves AppCode at 1 and the trial still applies.
            if (_appCode == 1)
            {
                _appCode = appCode;
                _computerName = _demo;
                _diagnosis = Register.Diagnosis.Normal;
                // Names already read from a license file are kept, and the trial names only fill
                // empty ones.
                if (_firstName.Length == 0)
                {
                    _firstName = firstName;
                }
                if (_lastName.Length == 0)
                {
                    _lastName = lastName;
                }
                _expiry = expiry;
            }
        }

        /// <summary>
        /// Re-register
        /// </summary>
        private void Reregister()
        {             
            // Clears the data from any earlier registration so that only the files read below
            // decide the result.
            _firstName = string.Empty;
            _lastName = string.Empty;
            _street = string.Empty;
            _city = string.Empty;
            _zip = string.Empty;
            _country = string.Empty;
            _computerName = _demo;
            _expiry = string.Empty;
            _email = string.Empty;
            _rawAppCode = 1;
            _appCode = 1;
            _diagnosis = Register.Diagnosis.Missing;
            // This listing is outside any try block, so an exception from it leaves the
            // constructor.
            string[] files = Directory.GetFiles(TrackLibrary.LicenseDir, "*.lic");
            // Install directory is deprecated and special for v8 compatiblility
            if (files.Length == 0)
            {
                files = Directory.GetFiles(TrackLibrary.InstallPath, "*.lic");
            }
            // Files are tried in the order GetFiles returns them; an Expired or Mismatch result
            // also ends the search, because only Invalid moves on to the next file.
            foreach (string file in files)
            {
                Register2(file);
                if (_diagnosis != Register.Diagnosis.Invalid)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Register from on demand file.
        /// </summary>
        private void Register2(string file)
        {
            // Each failing check below overwrites this value.
            _diagnosis = Register.Diagnosis.Normal; // assume its OK

            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            // With no resolver, Load does not fetch external entities or DTDs.
            document.XmlResolver = null;
            // On a fresh reset this is 1; if a trial code is already installed, the license's
            // feature bits are added to it.
            _rawAppCode = _appCode; // retain from demo mode
            try
            {
                using (StreamReader sr = new StreamReader(file, System.Text.Encoding.UTF8))
                {
                    document.Load(sr);
                }
                string application = document.DocumentElement.GetAttribute("Application");
                // A missing attribute gives an empty string here and so fails the match.
                if (application != "SelnoRa")
                {
                    _error = "Unsupported license application: " + application;
                    _diagnosis = Register.Diagnosis.Invalid;
                    return;
                }
                // Read before the signature check, so Id holds the number even if the file fails
                // later.
                _license = document.DocumentElement.GetAttribute("Number");

                string pubKey = "<RSAKeyValue><Modulus>"+
                    "yzLwGA4f+qZ9poTdZb30lMsTPvgOzXti8IyXU/zRa0vOU25s7aXFD7LPwv"+
                    "SP3UKn/ev4eHafmnqHQQQb1hBGnw==</Modulus><Exponent>AQAB</Exponent>"+
                    "</RSAKeyValue>";
                // Only the public key is held, so this object can verify signatures but not create
                // them.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(pubKey);

                SignedXml signedXml = new SignedXml(document);
                XmlNodeList nodeList = document.GetElementsByTagName("Signature");
                // Exactly one Signature element may appear anywhere in the document; none, or two
                // or more, makes the file Invalid.
                if (nodeList.Count <= 0 || nodeList.Count >= 2)
                {
                    _error = "Signature count not 1, is: "+nodeList.Count;
                    _diagnosis = Register.Diagnosis.Invalid;
                    return;
                }
                // Load the signature node.
                signedXml.LoadXml((XmlElement)nodeList[0]);
                // Verifies the signature with the embedded key, so any change to the signed
                // content fails the check.
                if (!signedXml.CheckSignature(rsa))
                {
                    _error = "Signature failed check";
                    _diagnosis = Register.Diagnosis.Invalid;
                    return;
                }

                // Only direct children of the root element are examined, and non-element nodes
                // such as whitespace are skipped.
                foreach (XmlNode node in document.DocumentElement.ChildNodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element == null)
                    {
                        continue;
                    }

                    if (element.Name == "Licensee")
                    {
                        foreach (XmlNode childNode in element.ChildNodes)
                        {
                            XmlElement childElement = childNode as XmlElement;
                            if (childElement == null)
                            {
                                continue;
                            }
                            switch (childElement.Name)
                            {
                                case "Name":
                                    string name = childElement.InnerText;
                                    // Splits at the first space, so "X Y Z" gives first name "X"
                                    // and last name "Y Z"; a name without a space becomes the
                                    // first name only.
                                    int v = name.IndexOf(' ');
                                    if (v != -1)
                                    {
                                        _firstName = name.Substring(0,v).Trim();
                                        _lastName = name.Substring(v).Trim();
                                        break;
                                    }
                                    _firstName = name;
                                    _lastName = string.Empty;
                                    break;

                                // Elements are applied in document order, so a later FirstName or
                                // LastName overrides the split from an earlier Name, and the other
                                // way round.
                                case "FirstName":
                                    _firstName = childElement.InnerText;
                                    break;

                                case "LastName":
                                    _lastName = childElement.InnerText;
                                    break;
                
                                case "Street":
                                    _street = childElement.InnerText;
                                    break;
        
                                case "City":
                                    _city = childElement.InnerText;
                                    break;
        
                                case "Code":
                                    _zip = childElement.InnerText;
                                    break;
        
                                case "Country":
                                    _country = childElement.InnerText;
                                    break;
        
                                case "Email":
                                    _email = childElement.InnerText;
                                    break;        

                                // This value drives both IsDemo and the machine-name check after
                                // parsing.
                                case "ComputerName":
                                    _computerName = childElement.InnerText;
                                    break;
                            }
                        }
                    }
                    // App code is now  Features because it has becomes a string second time round!!!
                    else if (element.Name == "Features")
                    {
                        foreach (XmlNode childNode in element.ChildNodes)
                        {
                            XmlElement childElement = childNode as XmlElement;
                            if (childElement == null)
                            {
                                continue;
                            }
                            // Each child's text is parsed as a Modules.Feature name, and the enum
                            // value is used as a bit index: a feature with value 3 ORs in 8. Names
                            // that fail to parse throw and are ignored.
                            string name = childElement.InnerText;
                            try
                            {
                                _rawAppCode |= 1 << (int)Enum.Parse(typeof(Modules.Feature), name);
                            }
                            catch (Exception)
                            {
                                // Apparently Enum.Parse throwing an exception is normal behaviour
                                // This is used in case License contains a non-existent Feature type
                            }
                        }
                    }
                    else if (node.Name == "Expires")
                    {
                        // Raw text, parsed only later by CheckExpired and ExpiryDate.
                        _expiry = element.InnerText;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure while loading, verifying or parsing marks the file Invalid with the
                // exception message; fields read before the failure are kept.
                _error = "Exception " + exc.Message;
                _diagnosis = Register.Diagnosis.Invalid;
                return;
            }

            // An expired license returns before the machine check, so AppCode keeps its earlier
            // value.
            if (CheckExpired())
            {
                return;
            }
            // The license name is compared as stored with the upper-cased machine name, so only an
            // upper-case name matches here directly.
            if (_computerName != _demo && _computerName != _floating && 
                _computerName != Environment.MachineName.ToUpper())
            {
                // full machine name might not match as registration may be short version
                int i = _computerName.IndexOf('.');
                // Fallback for names with a domain part: the license name needs its first dot at
                // index 6 or later, the machine name needs its first dot at the same index, and
                // the parts before the dot must match. For example, "ABCDEF.X" against machine
                // "abcdef.y" gives i = 6 for both, and "ABCDEF" equals "ABCDEF", so it passes.
                if (i < 6 || Environment.MachineName.IndexOf('.') != i ||
                    _computerName.Substring(0,i) != Environment.MachineName.Substring(0,i).ToUpper())
                {
                    // A mismatch leaves AppCode at its earlier value.
                    _diagnosis = Register.Diagnosis.Mismatch;
                    return;
                }
            }
            // This test is to allow a demo and full license to coexist - first one wins!
            if (_diagnosis == Register.Diagnosis.Normal)
            {
                // Reached only when no earlier check changed the diagnosis; because _rawAppCode
                // started from the previous AppCode, any trial code is kept together with the
                // license's bits.
                _appCode = _rawAppCode;
            }
        }
    };
}
