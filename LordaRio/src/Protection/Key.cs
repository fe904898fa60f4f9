/*
 * Validates, activates and stores product license keys, and derives the license type and
 * per-product remaining days from them. The Key constructor loads localized messages, resolves the
 * current product's numeric code, re-encrypts a stored key that can't be decrypted on this
 * machine, and runs an initial key check. ProductSerialProcessing, CommitActivation and
 * GetLicenseVersion all go through CheckKeyBytes, which maps a product handle to a code through
 * the Options/ProductCodes XML and hands the key to xSerialChecker. Keys and passwords are kept
 * machine-encrypted with DPAPI in the XML resources, while SaveActivationInfo also mirrors details
 * into a global INI file. ProtectionCrypt builds a signed byte payload from a file name and writes
 * a small log beside it.
 */
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace LordaRio.Protection
{
    /// <summary>
    /// Holds the license type found by the last key check and the per-product day counts. Message
    /// strings start as built-in defaults and are then replaced from resources by the constructor.
    /// </summary>
    public class Key : IKey
    {
        /// <summary>
        /// Backing field for LicenseType, and the target that GetSerialKeyInfo fills by reference
        /// in CheckKeyBytes. -1 means no key has been checked or none was valid.
        /// </summary>
        int _licenseType = -1;
        public int LicenseType
        {
            get
            {
                return _licenseType;
            }
            set
            {
                _licenseType = value;
            }
        }

        /// <summary>
        /// Format string with {0} as the product name and {1} as the days left.
        /// ShowExpirationNotify formats it.
        /// </summary>
        string _attentionNotify = "Attention! {0} license is about to expire. The product will stop working in {1} day(s). It is recommended to renew the license in advance.";
        string _invalidKeyError = "The license key is invalid for product {0}";
        string _expiredKeyError = "The license key has expired";
        string _commonKeyError = "Invalid license key.";
        string _invalidKeyIdError = "Could not get ID for current product";

        string _productName = "";

        /// <summary>
        /// Later of the current clock and the stored configuration time, read once at construction.
        /// SaveActivationInfo writes it back as ticks.
        /// </summary>
        DateTime _sysCfgTime;

        /// <summary>
        /// Construction fails with InvalidSignException when the current product handle has no code
        /// in Options/ProductCodes. This stops any key check from running with code -1.
        /// </summary>
        public Key()
        {
            LicenseType = -1;
            Log(LordaRio.ServiceClasses.LogType.Information, "Key Initializing begins...");
            // Read before anything else so that a stored configuration time later than the clock
            // is kept. A non-numeric stored value makes long.Parse throw out of the constructor.
            _sysCfgTime = GetActivationTime();

            InitializeStrings();

            if (ProductStringToCode() == -1)
            {
                Log(LordaRio.ServiceClasses.LogType.Error, "Key Initializing Error : Could not get ID for product:" + ProductManager.InternalProductHandle);
                throw new InvalidSignException("The program was unable to load required XML data. \nPlease contact our support team.");
            }

            string pn = ProductManager.ProductName;
            if (string.IsNullOrEmpty(pn) == false)
            {
                _productName = pn;
            }

            string strEncKey = ProductManager.ReadResourceDefault("User/Activation/Key", "");
            // A stored value that decrypts to empty is either absent or not readable on this
            // machine. In that case it is encrypted for this machine and written back. An empty
            // stored value encrypts to an empty string, so nothing changes.
            if (string.IsNullOrEmpty(DecryptStringForCurrentMachine(strEncKey)))
            {
                LordaRio.UI.Common.XmlManager.ResourceSet(ProductManager.InternalProductHandle, "Activation/Key", EncryptStringForCurrentMachine(strEncKey));
            }

            // Fills LicenseType and ProductDays before the log line below reads LicenseType.
            GetLicenseVersion();

            string strLicType = "";
            // Only codes 1 to 3 have names. 0, which is set for demo builds, and -1 both log as
            // "No License".
            switch (LicenseType)
            {
                case 1:
                    strLicType = "Standart";
                    break;

                case 2:
                    strLicType = "Enterprise";
                    break;
                case 3:
                    strLicType = "Service";
                    break;
                default:
                    strLicType = "No License";
                    break;
            }
            Log(LordaRio.ServiceClasses.LogType.Information, "Key Initializing end. Encrypted key:" + (string.IsNullOrEmpty(strEncKey) ? "none" : "present") + " , License: " + strLicType);
        }

        /// <summary>
        /// Overwrites every default message with the resource text. The result is always true.
        /// </summary>
        bool InitializeStrings()
        {
            _attentionNotify = ProductManager.ReadResource("App/Strings/LicenseManager/Key/AttentionNotify");
            _invalidKeyError = ProductManager.ReadResource("App/Strings/LicenseManager/Key/InvalidKeyError");
            _expiredKeyError = ProductManager.ReadResource("App/Strings/LicenseManager/Key/ExpiredKeyError");
            _commonKeyError = ProductManager.ReadResource("App/Strings/LicenseManager/Key/CommonKeyError");
            _invalidKeyIdError = ProductManager.ReadResource("App/Strings/LicenseManager/Key/InvalidKeyIDError");
            return true;
        }

        /// <summary>
        /// Set only after a fully successful check. From then on ProductSerialProcessing returns
        /// the cached result.
        /// </summary>
        public bool SerialProcessingWas { get; set; }
        /// <summary>
        /// Static, so the cached result is shared by all Key instances even though
        /// SerialProcessingWas is per instance.
        /// </summary>
        static KeyErrors _nRes;
        /// <summary>
        /// Returns Ok only when the key decodes for this product (or for "msr" as a fallback) and
        /// the stored activation response passes CheckActivation. On success the remaining days may
        /// trigger an expiry notice. error is set only when the key check fails.
        /// </summary>
        public KeyErrors ProductSerialProcessing(DateTime dt, ref string error, bool showNotify)
        {
            if (SerialProcessingWas == false)
            {
                Log(LordaRio.ServiceClasses.LogType.Information, "ProductSerialProcessing...");
                // Reloads the XML resources so that a key saved since the last call is seen.
                ProductManager.LoadXmlDocuments();
                string strKey = DecryptStringForCurrentMachine(ProductManager.ReadResourceDefault("User/Activation/Key", ""));
                string strResponse = ProductManager.ReadResourceDefault("User/Activation/Activation", "");
                // With server response checking off, a non-empty placeholder replaces the response
                // so that the emptiness test below still passes.
                if (!ProductManager.CheckActivationServerResponse)
                    strResponse = "No activation";
                KeyErrors res = KeyErrors.Common;
                if (!string.IsNullOrEmpty(strKey) && !string.IsNullOrEmpty(strResponse))
                {
                    string err = null;
                    // One slot per product code, 128 in all. The checker writes each product's
                    // remaining days at its code index.
                    int[] arrRes = new int[128];
                    res = CheckKeyBytes(ProductManager.InternalProductHandle, strKey, dt, ref arrRes, ref err);
                    
                    //to maintain backward compatibility we will validate license for msr in case product name was not found
                    if (res != KeyErrors.Ok)
                    {
                        res = CheckKeyBytes("msr", strKey, dt, ref arrRes, ref err);
                    }
                    // ProductDays gets a separate copy, while the static _allProducts keeps the
                    // array itself for later notice checks.
                    ProductDays = new int[arrRes.Length];
                    Array.Copy(arrRes, ProductDays, arrRes.Length);

                    _allProducts = arrRes;

                    if (res == KeyErrors.Ok)
                    {
                        res = (KeyErrors)CheckActivation(strKey, strResponse);
                        if (res == KeyErrors.Ok)
                        {
                            CheckProductExpire(ProductManager.InternalProductHandle, arrRes, showNotify);
                        }                        
                    }
                    else
                    {
                        error = err;
                    }
                }
                else
                    res = KeyErrors.NullLicense;
                if (res == KeyErrors.Ok)
                    SerialProcessingWas = true;
                _nRes = res;
                return res;
            }
            else
            {
                // On cached calls the only work is the expiry notice. Any failure in it is
                // swallowed so that the cached result is still returned.
                try
                {
                    if (showNotify)
                    {
						CheckProductExpire(ProductManager.InternalProductHandle, _allProducts, true);
                    }
                }
                catch { }
                return _nRes;
            }
        }

        /// <summary>
        /// Looks up the day count at the product's code index. For example, a value of 3 shows the
        /// notice, while 0 or 7 does not. The shared ExpirationNotifyShown flag limits the notice
        /// to once per run.
        /// </summary>
        public void CheckProductExpire(string product, int[] allProducts, bool showMessageBox)
        {
            Log(LordaRio.ServiceClasses.LogType.Information, "CheckProductExpire...");
            int nProd = ProductStringToCode(product);
            if (nProd != -1 && allProducts != null)
            {
                int daysToExpire = allProducts[nProd];
                if (daysToExpire > 0 && daysToExpire < 7 && ProductManager.ExpirationNotifyShown == false)//show expiration notification only once 
                    ShowExpirationNotify(daysToExpire, showMessageBox);
            }
            Log(LordaRio.ServiceClasses.LogType.Information, "CheckProductExpire...end");
        }

        void ShowExpirationNotify(int daysToExpire, bool showMessageBox)
        {
            // Refreshes the product name in case it changed since construction.
            _productName = ProductManager.ProductName;
            Console.WriteLine( string.Format(_attentionNotify, _productName, daysToExpire));
            // The shown flag is set only when a message box was requested. Calls with false may
            // print the notice again later.
            if (showMessageBox)
                ProductManager.ExpirationNotifyShown = true;
        }

        /// <summary>
        /// Returns 0 on success, the activation manager's error code on a server rejection, or -1
        /// when the key check fails or any exception occurs. In each failure errorDesc holds the
        /// reason.
        /// </summary>
        public int CommitActivation(string product, string key, bool bActivate, DateTime dt, ref byte[] srvResponse, ref string errorDesc)
        {
            try
            {
                Log(LordaRio.ServiceClasses.LogType.Information, "Commit activation begin");
                int[] arrRes = new int[128];
                int res = (int)CheckKeyBytes(product, key, dt, ref arrRes, ref errorDesc);
                //to maintain backward compatibility we will validate license for msr in case product name wast found
                if ((res != 0) && (product == "esr"))
                {
                    res = (int)CheckKeyBytes("msr", key, dt, ref arrRes, ref errorDesc);
                }

                ActivationManager mgr = null;
                ErrorCodes errRes = ErrorCodes.ERR_OK;
                Log(LogType.Information, "IsActivation: " + bActivate.ToString(CultureInfo.InvariantCulture) + "; Product: " + ProductManager.InternalProductHandle);

                if (res == 0)
                {
                    errorDesc = null;
                    mgr = new ActivationManager(OnActivationLog);
                    // With server checks off, errRes stays ERR_OK, so a valid key counts as
                    // activated without contacting the server.
                    if (ProductManager.CheckActivationServerResponse)
                    {
                        // Passed by reference, so the manager may change it.
                        int timeOut = 1000;
                        errRes = mgr.CommitActivation(key, bActivate, ref srvResponse, ref timeOut);
                    }

                    if (errRes == ErrorCodes.ERR_OK)
                    {
                        Log(LordaRio.ServiceClasses.LogType.Information, "Activation success!");
                        return 0;
                    }
                    else
                    {
                        // The server reply is read as ASCII, and the trailing NUL padding of the
                        // buffer is trimmed.
                        errorDesc = Encoding.ASCII.GetString(srvResponse).TrimEnd('\0');
                        Log(LordaRio.ServiceClasses.LogType.Error, "Activation error: " + errorDesc + "; Error code: " + errRes.ToString());
                        return (int)errRes;
                    }
                }
                else
                    throw new Exception(errorDesc);
            }
            catch (Exception e)
            {
                errorDesc = e.Message;
                Log(LordaRio.ServiceClasses.LogType.Error, "Commit activation error :" + e);
                return -1;
            }
        }

        /// <summary>
        /// Maps the xSerialChecker result to BadKey, OutDated, Common or Ok, and sets errorDesc to
        /// a matching localized message. allProducts is filled with the per-product days. Any
        /// exception, including an unknown product handle, becomes Common.
        /// </summary>
        public KeyErrors CheckKeyBytes(string product, string key, DateTime dtNow, ref int[] allProducts, ref string errorDesc)
        {
            Log(LordaRio.ServiceClasses.LogType.Information, string.Format("CheckKeyBytes..."));
            KeyErrors err = KeyErrors.Ok;
            try
            {
                // Trailing NULs are removed so that keys read from fixed-size buffers decode the
                // same as typed ones.
                key = key.TrimEnd('\0');
                char[] pKey = key.ToCharArray();

                int nProd = ProductStringToCode(product);
                if (nProd == -1)
                {
                    Log(LordaRio.ServiceClasses.LogType.Error, "Can't get code for: " + product);
                    throw new InvalidSignException("The program was unable to load required XML data. \nPlease contact our support team.");
                }

                // Reset here so that a failed decode doesn't leave the type from an earlier key.
                LicenseType = -1;
                Log(LordaRio.ServiceClasses.LogType.Information, "Checking key info... dtNow=" + dtNow.ToString(CultureInfo.InvariantCulture));
                err = GetSerialKeyInfo(pKey, nProd, dtNow.Ticks, ref _licenseType, ref allProducts);

                // An "esr" key that decodes as BadKey is checked again as "msr", and that result
                // is returned directly without the mapping below.
                if ((product == "esr") && (err == KeyErrors.BadKey))
                    return CheckKeyBytes("msr", key, dtNow, ref allProducts, ref errorDesc);
                string arStr = "";
                // Lists the indexes of the products present in the key. For example, nonzero slots
                // 2 and 5 give "2;5;".
                for (int i = 0; i < allProducts.Length; i++)
                {
                    if (allProducts[i] != 0)
                        arStr += string.Format("{0};", i);
                }

                Log(LordaRio.ServiceClasses.LogType.Information, string.Format("Products in key: [{0}]", arStr));
                switch (err)
                {
                    case KeyErrors.BadKey:
                        string strError = string.Format(_invalidKeyError, _productName);
                        errorDesc = strError;
                        Log(LordaRio.ServiceClasses.LogType.Error, strError);
                        return KeyErrors.BadKey;
                    case KeyErrors.OutDated:
                        errorDesc = _expiredKeyError;
                        Log(LordaRio.ServiceClasses.LogType.Error, _expiredKeyError);
                        return KeyErrors.OutDated;
                    // Every result other than BadKey, OutDated and Ok becomes Common. The log
                    // entry is skipped for an empty key, so startup without a license doesn't log
                    // an error.
                    default:
                        errorDesc = _commonKeyError;
                        if (!string.IsNullOrEmpty(key))
                        {
                            Log(LordaRio.ServiceClasses.LogType.Error, _commonKeyError);
                        }
                        return KeyErrors.Common;
                    case KeyErrors.Ok:
                        return KeyErrors.Ok;
                }
            }
            catch (Exception e)
            {
                errorDesc = e.Message;
                Log(LordaRio.ServiceClasses.LogType.Error, "Exception caught. CheckKeyBytes: Product: " + product + " , Error: " + err.ToString() + " , Message: " + e.Message);
                return KeyErrors.Common;
            }
            finally {
                Log(LordaRio.ServiceClasses.LogType.Information, "CheckKeyBytes...end");
            }
        }


        /// <summary>
        /// Returns whatever the activation manager puts into HID, which stays null if it sets
        /// nothing.
        /// </summary>
        public string GenerateHID()
        {
            string HID = null;
            ActivationManager mgr = new ActivationManager(OnActivationLog);
            mgr.GenerateHID(ref HID);
            return HID;
        }

        public int ProductStringToCode()
        {
            return ProductStringToCode(ProductManager.InternalProductHandle);
        }

        /// <summary>
        /// Reverse of ProductStringToCode. It returns the name of the first element whose value
        /// child equals nCode, or an empty string when none does. A non-numeric value makes
        /// int.Parse throw out of this method.
        /// </summary>
        public string ProductCodeToString(int nCode)
        {
            string asRes = "";
            string ss = ProductManager.ReadResourceDefault("Options/ProductCodes", "");
            XmlNode node1, node2;
            XmlDocument doc = new XmlDocument();
            // The resource is an XML fragment with many top-level elements, so it is parsed as the
            // inner XML of a synthetic root element.
            node1 = doc.CreateNode(XmlNodeType.Element, "root", "");
            node1.InnerXml = ss;

            foreach (XmlNode node3 in node1.ChildNodes)
            {
                node2 = node3.SelectSingleNode("value");
                if (node2 != null && int.Parse(node2.InnerXml) == nCode)
                {
                    return node3.Name;
                }
            }
            Log(LordaRio.ServiceClasses.LogType.Error, string.Format("ProductCodeToString: Cant get Handle for {0}", nCode));
            return asRes;
        }

        /// <summary>
        /// Returns the zero-based position of the element whose name matches sCode, ignoring case,
        /// not its value. For example, with children a, b and c, "B" gives 1. Returns -1 on no
        /// match or on a parse failure.
        /// </summary>
        public int ProductStringToOrcmnCode(string sCode)
        {
            try
            {
                string ss = ProductManager.ReadResourceDefault("Options/ProductCodes", "");
                XmlNode node1;
                XmlDocument doc = new XmlDocument();
                node1 = doc.CreateNode(XmlNodeType.Element, "root", "");
                node1.InnerXml = ss;
                XmlNodeList nodeList;
                nodeList = node1.ChildNodes;
                int i = 0;
                foreach (XmlNode node3 in nodeList)
                {
                    if (string.Compare(node3.Name, sCode, true) == 0)
                    {
                        return i;
                    }
                    i++;
                }
            }
            catch (Exception e)
            {
                Log(LordaRio.ServiceClasses.LogType.Error, "GetOrcmnCode FAILED:" + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Matches the element name without regard to case and returns its parsed value child. A
        /// matching element without a value is skipped and the search goes on. A missing match or
        /// any parse error gives -1.
        /// </summary>
        public int ProductStringToCode(string sCode)
        {
            try
            {
                string ss = ProductManager.ReadResourceDefault("Options/ProductCodes", "");
                XmlNode node1, node2;
                XmlDocument doc = new XmlDocument();
                node1 = doc.CreateNode(XmlNodeType.Element, "root", "");
                node1.InnerXml = ss;

                foreach (XmlNode node3 in node1.ChildNodes)
                {
                    if (string.Compare(node3.Name, sCode, true) == 0)
                    {
                        node2 = node3.SelectSingleNode("value");
                        if (node2 != null)
                            return int.Parse(node2.InnerXml);
                    }
                }
            }
            catch (Exception e)
            {
                Log(LordaRio.ServiceClasses.LogType.Error, "GetBaseCode FAILED:" + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Returns 0 when the activation manager accepts the stored response for this key, and 1
        /// otherwise. When server checks are off it always returns 0.
        /// </summary>
        public int CheckActivation(string sKey, string sResponse)
        {
			Log(LordaRio.ServiceClasses.LogType.Information, "Check activation begin. Code: " + sResponse);
			ActivationManager mgr = new ActivationManager(OnActivationLog);
            byte[] resp = Encoding.ASCII.GetBytes(sResponse);
            ErrorCodes res = ErrorCodes.ERR_OK;
            if (ProductManager.CheckActivationServerResponse)
            {
                res = mgr.CheckActivation(sKey, resp, resp.Length);
            }
            Log(LordaRio.ServiceClasses.LogType.Information, "Check activation end, ErrCode :" + res.ToString());

            if (res == ErrorCodes.ERR_OK)
                return 0;
            else
                return 1;
        }

        /// <summary>
        /// Days from today to the key's expiry, clamped to 0. Expiry comes from
        /// fpi.nExpirationTime, counted in days from the fixed base date in the code. For example,
        /// an expiry of day 10 with today on day 4 gives 6.
        /// </summary>
        public int GetKeyValidityDays(string product, string key, DateTime currentTime)
        {
            Log(LogType.Information, "GetKeyValidityDays...");
            xSerialChecker xSerialChecker = new xSerialChecker();
            Log(LogType.Information, "xSerialChecker starts...");
            FullProductInfo fpi = new FullProductInfo(1);
            int licenseType = -1;
            int[] allProdArray = new int[128];
            char[] emailorsupportinfo = null;
            // Unlike CheckKeyBytes, trailing NULs are not trimmed here.
            char[] pKey = key.ToCharArray();
            int nProd = ProductStringToCode(product);
            xSerialChecker.GetSerialInfo(pKey, nProd, currentTime.Ticks, ref licenseType, ref allProdArray, ref fpi, ref emailorsupportinfo);
            DateTime expDate = new DateTime(2000, 1, 1).AddDays(fpi.nExpirationTime);
            // Both sides are whole dates, so the time of day is ignored and an expiry of today
            // returns 0.
            if (expDate <= currentTime.Date)
                return 0;
            else
                return (expDate - currentTime.Date).Days;
        }

        /// <summary>
        /// Calls the checker and logs its diagnostic fields. It then rebuilds ProductHandles so
        /// that each slot with positive days holds that product's handle and all other slots are
        /// null.
        /// </summary>
        KeyErrors GetSerialKeyInfo(char[] key, int nProd, Int64 currTime, ref int licenseType, ref int[] prodIdArray)
        {
            Log(LordaRio.ServiceClasses.LogType.Information, "GetSerialKeyInfo...");
            char[] emailorsupportinfo = null;
            xSerialChecker xSerialChecker = new xSerialChecker();
            Log(LordaRio.ServiceClasses.LogType.Information, "xSerialChecker starts...");
            FullProductInfo fpi = new FullProductInfo(1);

            var res = (KeyErrors)xSerialChecker.GetSerialInfo(key, nProd, currTime, ref licenseType, ref prodIdArray, ref fpi, ref emailorsupportinfo);
            string strSI = "";
            // strSI first gets the length and is then replaced by the text itself when that
            // conversion succeeds.
            if (emailorsupportinfo != null)
                strSI = emailorsupportinfo.Length.ToString();

            try
            {
                strSI = new string(emailorsupportinfo);
            }
            catch { }

            Log(LordaRio.ServiceClasses.LogType.Information, "xSerialChecker ended. Result: " + res.ToString() + ". {" + strSI + "} " + fpi.nGenID + " " + fpi.nLicenseID + " " + fpi.nProductCount + " " + fpi.nIsValidCheckSumm);

            // Sized to match prodIdArray, so indexes line up with ProductDays.
            ProductHandles = new string[prodIdArray.Length];
            
            for (int i = 0; i < prodIdArray.Length; i++)
            {
                if (prodIdArray[i] > 0)
                {
                    string prodName = ProductCodeToString(i);
                    ProductHandles[i] = prodName;
                }
            }

            Log(LordaRio.ServiceClasses.LogType.Information, "GetSerialKeyInfo finished");
            return res;
        }

        /// <summary>
        /// Static, so it is shared across instances and read by cached ProductSerialProcessing
        /// calls.
        /// </summary>
        static int[] _allProducts = new int[128];

        public int[] ProductDays
        {
            get; private set;
        }

        public string[] ProductHandles
        {
            get; private set;
        }

        /// <summary>
        /// If drsp.dll is in the product folder, the license type is 1 and no key check runs, so
        /// ProductDays is left unset. Otherwise the stored key is checked against the current
        /// clock, with an "msr" retry for "esr". Demo builds then force type 0.
        /// </summary>
        int GetLicenseVersion()
        {
            string file = Path.Combine(ProductManager.ProductPath(), "drsp.dll");
            if (File.Exists(file))
            {
                LicenseType = 1;
                return LicenseType;
            }

            string enkey = DecryptStringForCurrentMachine(ProductManager.ReadResourceDefault("User/Activation/Key", ""));
            string error = "";
            int[] nProdArr = new int[128];
            DateTime currentTime = DateTime.Now;
            int nCheckResult = (int)CheckKeyBytes(ProductManager.InternalProductHandle, enkey, currentTime, ref nProdArr, ref error);
            if ((nCheckResult != 0) && (ProductManager.InternalProductHandle == "esr"))
            {
                nCheckResult = (int)CheckKeyBytes("msr", enkey, currentTime, ref nProdArr, ref error);
            }

            // Copied before the demo check, so demo builds still get per-product days.
            ProductDays = new int[nProdArr.Length];
            Array.Copy(nProdArr, ProductDays, nProdArr.Length);
            if (ProductManager.IsDemo)
            {
                LicenseType = 0;
                return LicenseType;
            }
            else if (nCheckResult != -1)
                return LicenseType;
            else
                return -1;
        }

        /// <summary>
        /// Returns an empty string for every license version.
        /// </summary>
        public string GetLicenseString(LicenseVersion license)
        {
            return String.Empty;
        }

        /// <summary>
        /// Saves the same activation data under every product whose slot has positive days, using
        /// its handle from ProductCodeToString. Always returns true.
        /// </summary>
        public bool SaveActivationInfo(int[] allProducts, bool bErase, string key, string response, string user, string company, string password)
        {
            for (int i = 0; i < allProducts.Length; i++)
            {
                if (allProducts[i] > 0)
                {
                    string pn = ProductCodeToString(i);
                    if (pn != null)
                    {
                        SaveActivationInfo(pn, bErase, key, response, user, company, password);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// With bErase set, data is cleared only when the stored decrypted key contains key as a
        /// substring. Otherwise the key and password are stored machine-encrypted in XML, and the
        /// name, company and response as plain text. The same data also goes into the global INI
        /// file with the key as the section name. Always returns true.
        /// </summary>
        public bool SaveActivationInfo(string product, bool bErase, string key, string response, string user, string company, string password)
        {
            IniFile ini = new IniFile(ProductManager.GlobalIniPath);

            if (bErase)
            {
                if (DecryptStringForCurrentMachine(ProductManager.ReadResourceDefault(product, "User/Activation/Key", "")).IndexOf(key) != -1)
                {
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Key", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Activation", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Name", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Password", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Company", "");
                    // Both INI calls pass null names and values for the product and key sections.
                    ini.IniWriteValue(product, null, null);
                    ini.IniWriteValue(key, null, null);
                }
            }
            else
            {
                // Line breaks are removed so that the response fits on one XML and INI value line.
                string resp = response.Replace("\n", "");
                resp = resp.Replace("\r", "");
                LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Key", EncryptStringForCurrentMachine(key));
                LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Activation", resp);
                if (!string.IsNullOrEmpty(user))
                {
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Name", user);
                }
                if (!string.IsNullOrEmpty(password))
                {
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Password", EncryptStringForCurrentMachine(password));
                }
                LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Company", company);
                // Stores the configuration time as ticks. GetActivationTime reads this back at the
                // next start.
                string SysCfgTime = string.Format("{0}", _sysCfgTime.Ticks);
                LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/SystemConfigurationMode", SysCfgTime);
                ini.IniWriteValue("Common", "SystemConfigurationMode", SysCfgTime);

                // In the INI file the key is written as given, not encrypted.
                ini.IniWriteValue(product, "Key", key);

                ini.IniWriteValue(key, "Company", company);
                ini.IniWriteValue(key, "Name", user);
                ini.IniWriteValue(key, "Password", password);
                ini.IniWriteValue(key, "Activation", resp);
            }
            return true;
        }

        /// <summary>
        /// Clears only the stored key, not the response or user fields. The INI section name is the
        /// raw stored value as read from the resources.
        /// </summary>
        public void RemoveKey(string product)
        {
            string key = ProductManager.ReadResourceDefault(product, "User/Activation/Key", "");
            LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Key", "");
            IniFile ini = new IniFile(ProductManager.GlobalIniPath);
            ini.IniWriteValue(key, null, null);
        }


        /// <summary>
        /// Clears all activation data only if user equals the stored name and password equals the
        /// decrypted stored password. An empty stored value counts as a match. Returns false
        /// without changes otherwise.
        /// </summary>
        public bool RemoveRmcActivationInfo(string product, string user, string password)
        {
            string activateUser = ProductManager.ReadResourceDefault(product, "User/Activation/Name", string.Empty);
            if (activateUser.Equals(user) || (string.IsNullOrEmpty(activateUser)))
            {
                string activatePassword = DecryptStringForCurrentMachine(ProductManager.ReadResourceDefault(product, "User/Activation/Password", ""));
                if (activatePassword.Equals(password) || (string.IsNullOrEmpty(activatePassword)))
                {
                    string activateKey = ProductManager.ReadResourceDefault(product, "User/Activation/Key", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Key", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Activation", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Name", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Password", "");
                    LordaRio.UI.Common.XmlManager.ResourceSet(product, "Activation/Company", "");
                    IniFile ini = new IniFile(ProductManager.GlobalIniPath);
                    ini.IniWriteValue(product, null, null);
                    ini.IniWriteValue(activateKey, null, null);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Uses DPAPI with LocalMachine scope, so the result can be decrypted by any account on
        /// this machine but not on another. The UTF-16 bytes are encrypted and returned as Base64.
        /// Empty input or any failure returns an empty string.
        /// </summary>
        public string EncryptStringForCurrentMachine(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    return String.Empty;
                }
                byte[] protectedSecret = ProtectedData.Protect(Encoding.Unicode.GetBytes(input), null, DataProtectionScope.LocalMachine);

                return Convert.ToBase64String(protectedSecret);
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Inverse of EncryptStringForCurrentMachine. Bad Base64, data from another machine or any
        /// other failure returns an empty string, so callers can't tell a missing value from an
        /// unreadable one.
        /// </summary>
        public string DecryptStringForCurrentMachine(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    return String.Empty;
                }
                byte[] protectedSecret = Convert.FromBase64String(input);
                byte[] clearBytes = ProtectedData.Unprotect(
                protectedSecret, null, DataProtectionScope.LocalMachine);

                return Encoding.Unicode.GetString(clearBytes);
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Callback given to every ActivationManager so that its messages go to the same log with
        /// an "[Activation]" tag.
        /// </summary>
        void OnActivationLog(string strToLog)
        {
            Log(LordaRio.ServiceClasses.LogType.Information, "[Activation]" +  strToLog);
        }

        /// <summary>
        /// Every entry gets a "[Key]" prefix, and false is passed as the logger's third argument.
        /// </summary>
        void Log(LordaRio.ServiceClasses.LogType type, string message)
        {
            LordaRio.ServiceClasses.Logger.Log(type, string.Format("[Key]{0}", message), false);
        }
        
        /// <summary>
        /// Returns the stored configuration time only when it lies after the current clock. For
        /// example, with stored ticks ahead of now, the stored time wins, and otherwise now is
        /// used.
        /// </summary>
        public DateTime GetActivationTime()
        {
            DateTime sysDt = DateTime.Now;
            string strSrf = ProductManager.ReadResourceDefault("User/Activation/SystemConfigurationMode", "");
            if (!string.IsNullOrEmpty(strSrf))
            {
                long srf = long.Parse(strSrf);
                DateTime dt = new DateTime(srf);
                if (dt > sysDt)
                {
                    return dt;
                }
            }
            return sysDt;
        }
    }

    /// <summary>
    /// Builds a signed payload from a file name and records the steps in a per-file log under the
    /// user's documents folder.
    /// </summary>
    static class ProtectionCrypt
    {
        /// <summary>
        /// Path of the most recent log opened by CryptFilenameWithLog. It stays empty until then.
        /// </summary>
        static string _protectionLogPath = "";
        /// <summary>
        /// The log goes to a folder named after ProductStringID inside the user's documents folder.
        /// If that folder can't be created, the method returns an empty array and leaves signature
        /// unchanged.
        /// </summary>
        public static byte[] CryptFilename(string file, ref byte[] signature, int licenseVersion, string ProductStringID)
        {
            string fileName = "";
            string basename = Path.GetFileNameWithoutExtension(file);

            string Folder = string.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), ProductStringID);

            try
            {
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                }
            }
            catch (Exception)
            {
                return new byte[] { };
            }

            // For example, file "C:\x\data.bin" gives the log name "protectlog.data.log" inside
            // that folder.
            fileName = string.Format("{0}\\protectlog.{1}.log", Folder, basename);
            return CryptFilenameWithLog(file, ref signature, licenseVersion, fileName);
        }

        /// <summary>
        /// Hashes the bytes with MD5, turns the hash into a big integer and re-parses it from its
        /// hex form. It then raises that number to the exponent modulo n and returns the result as
        /// hex.
        /// </summary>
        static string GetSign(byte[] toSign)
        {
            string m_sXmlSignPub = "164755964375704161736122534041482058139854762227370935652084409730472902117288225275741925658840225843791441159480272813676659197600918233155627013107733";
            BigInteger m_biXmlSignExp = new BigInteger("SIGNING_EXPONENT_PLACEHOLDER", 10);
            BigInteger n = new BigInteger(m_sXmlSignPub, 10);
            var k = MD5.Create().ComputeHash(toSign);
            BigInteger i1 = new BigInteger(k);
            BigInteger i2 = new BigInteger(i1.ToHexString(), 16);
            BigInteger i3 = i2.modPow(m_biXmlSignExp, n);
            return i3.ToHexString();
        }

        /// <summary>
        /// The payload is the UTF-16 file name followed by one version byte and three zero bytes.
        /// For example, "a.txt" gives 10 + 4 = 14 bytes. signature receives the ASCII hex of the
        /// payload's GetSign result, ending in a NUL byte.
        /// </summary>
        public static byte[] CryptFilenameWithLog(string file, ref byte[] signature, int licenseVersion, string wLogName)
        {
            // StreamWriter with a path overwrites any existing log of the same name.
            StreamWriter wLogFile = new StreamWriter(wLogName);
            _protectionLogPath = wLogName;
            string ss;
            byte[] b;
            List<byte> r;
            UnicodeEncoding ue = new UnicodeEncoding();
            // Incremented before it is written, so version 0 is stored as byte 1. The byte cast
            // keeps only the low 8 bits.
            licenseVersion++;
            b = ue.GetBytes(file);
            wLogFile.WriteLine("Default Encoding: name=\"{0}\"", ue.EncodingName);
            wLogFile.WriteLine("Unicode filename: [{0}]\n[{1}]", ue.GetString(b, 0, b.Length), BitConverter.ToString(b));
            List<byte> r1 = new List<byte>(b);
            r1.Add((byte)licenseVersion);
            r1.Add((byte)0);
            r1.Add((byte)0);
            r1.Add((byte)0);
            ss = GetSign(r1.ToArray());
            r = new List<byte>(Encoding.ASCII.GetBytes(ss));
            r.Add(0);
            signature = r.ToArray();
            wLogFile.Close();
            return r1.ToArray();
        }

        public static string GetProtectionLogPath()
        {
            return _protectionLogPath;
        }
    }

    /// <summary>
    /// Filled by xSerialChecker.GetSerialInfo. GetKeyValidityDays reads nExpirationTime, and
    /// GetSerialKeyInfo logs the other numeric fields.
    /// </summary>
    struct FullProductInfo
    {
        public ushort[] nProducts;
        public long nGenID;
        public int nExpirationTime;
        public int nProductCount;
        public int nLicenseID;
        public int nIsValidCheckSumm;
        /// <summary>
        /// The parameter is unused. The constructor exists so that nProducts is allocated with 100
        /// slots, since a default struct value would leave it null.
        /// </summary>
        public FullProductInfo(int st)
        {
            nGenID = 0;
            nExpirationTime = 0;
            nProductCount = 0;
            nLicenseID = 0;
            nIsValidCheckSumm = 0;
            nProducts = new ushort[100];
        }
    }
}
