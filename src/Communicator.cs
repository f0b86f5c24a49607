using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TimeViewer.Models;

namespace TimeViewer
{
    /// <summary>
    /// Reads and writes the customer list in an XML file whose TimeSlots element is encrypted with
    /// a per-save AES key wrapped by an RSA key loaded from a local key file.
    /// </summary>
    static class Communicator
    {
        const string XmlFile = "CustomerTimeSlots.xml";
        const string strTimeSlot = "TimeSlot";
        const string strTimeSlots = "TimeSlots";
        const string strCustomer = "Customer";
        const string strTimeZoneId = "TimeZoneId";
        const string strTimeZoneName = "TimeZoneName";
        const string strMstscInfos = "MstscInfos";
        const string strMstscInfo = "MstscInfo";
        const string strIp = "Ip";
        const string strUsername = "Username";
        const string strPassword = "Password";
        const string strKeyFile = "appinfo.tz";
        /// <summary>
        /// Used only as the key name written into the encrypted document and looked up on decrypt;
        /// both sides must use the same string or decryption finds no key.
        /// </summary>
        const string strRSAKeyName = "T1m3^13W3r";
        /// <summary>
        /// Loaded once on first use by GetRsa and kept for the life of the process.
        /// </summary>
        static RSA rsaKey;

        public static IList<CustomerTimeZone> RetrieveFromXml()
        {
            // Must run before GetXMLData, which passes rsaKey to Decrypt; a null key there throws
            // ArgumentNullException.
            GetRsa();
            IList<CustomerTimeZone> timeSlots = new List<CustomerTimeZone>();
            try
            {
                // Every TimeSlot must have Customer, TimeZoneId and TimeZoneName children; a
                // missing one makes Element return null and Value throw.
                foreach (XElement ct in GetXMLData().Root.Elements())
                    timeSlots.Add(new CustomerTimeZone
                    {
                        Customer = ct.Element(strCustomer).Value,
                        ZoneId = ct.Element(strTimeZoneId).Value,
                        ZoneName = ct.Element(strTimeZoneName).Value,
                        RDPInfos = GetRDPInfo(ct.Element(strMstscInfos))
                    });
            }
            catch (Exception ex)
            {
                // Rethrowing this way resets the stack trace to this line.
                throw ex;
            }

            return timeSlots;
        }

        /// <summary>
        /// Returns null, not an empty list, when the entry has no MstscInfos element; AddElement in
        /// turn writes no MstscInfos element when RDPInfos is null.
        /// </summary>
        static IList<MstscInfo> GetRDPInfo(XElement xElement)
        {
            if (xElement != null)
            {
                IList<MstscInfo> mstscInfos = new List<MstscInfo>();
                foreach (XElement ct in xElement.Elements())
                    mstscInfos.Add(new MstscInfo
                    {
                        Ip = ct.Element(strIp).Value,
                        Username = ct.Element(strUsername).Value,
                        Password = ct.Element(strPassword).Value
                    });
                return mstscInfos;
            }
            return null;
        }

        static XDocument GetXMLData()
        {
            // The file must exist and be parsed as a whole document before decryption, since
            // EncryptedXml works on the full tree.
            XDocument xDoc = XDocument.Parse(File.ReadAllText(XmlFile));
            return Decrypt(xDoc, rsaKey, strRSAKeyName);
        }

        public static void SaveToXml(bool isAdd, CustomerTimeZone zoneInfoCurrent)
        {
            GetRsa();
            if (zoneInfoCurrent != null)
                try
                {
                    XDocument xDoc = GetXMLData();
                    // With isAdd false the entry is deleted: every element whose Customer equals
                    // the given one is removed, so duplicates all go at once.
                    if (isAdd)
                        xDoc.Root.Add(AddElement(zoneInfoCurrent));
                    else
                        xDoc.Root.Elements().Where(el => el.Element(strCustomer).Value.Equals(zoneInfoCurrent.Customer)).Remove();
                    // The whole TimeSlots root is re-encrypted with a new AES key on every save;
                    // saving before this would write the data in plain text.
                    xDoc = Encrypt(xDoc, strTimeSlots, rsaKey, strRSAKeyName);
                    xDoc.Save(XmlFile);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
        }

        /// <summary>
        /// Update data to xml
        /// </summary>
        /// <param name="zoneInfoCurrent">ZoneInfo</param>
        /// <param name="customer">customer whose entry is replaced</param>
        public static void UpdateXml(CustomerTimeZone zoneInfoCurrent, string customer)
        {
            GetRsa();
            XDocument xDoc = GetXMLData();
            if (xDoc != null)
            {
                // Removes all entries matching the old customer name before adding the new one, so
                // renaming and editing both work; if nothing matches this just adds.
                xDoc.Root.Elements().Where(el => el.Element(strCustomer).Value.Equals(customer)).Remove();
                xDoc.Root.Add(AddElement(zoneInfoCurrent));
                xDoc = Encrypt(xDoc, strTimeSlots, rsaKey, strRSAKeyName);
                xDoc.Save(XmlFile);
            }
        }

        /// <summary>
        /// Create the xml element for a zone info
        /// </summary>
        /// <param name="zoneInfoCurrent">ZoneInfo</param>
        static XElement AddElement(CustomerTimeZone zoneInfoCurrent)
        {
            XElement timeSlot = new XElement(strTimeSlot);
            XElement mstscs = new XElement(strMstscInfos);
            timeSlot.Add(new XElement(strCustomer) { Value = zoneInfoCurrent.Customer });
            timeSlot.Add(new XElement(strTimeZoneId) { Value = zoneInfoCurrent.ZoneId });
            timeSlot.Add(new XElement(strTimeZoneName) { Value = zoneInfoCurrent.ZoneName });
            // Without RDP infos the entry has no MstscInfos element, which reads back as null.
            if (zoneInfoCurrent.RDPInfos != null)
            {
                XElement mstsc;
                foreach (var rdpInfo in zoneInfoCurrent.RDPInfos)
                {
                    mstsc = new XElement(strMstscInfo);
                    mstsc.Add(new XElement(strIp) { Value = rdpInfo.Ip });
                    mstsc.Add(new XElement(strUsername) { Value = rdpInfo.Username });
                    mstsc.Add(new XElement(strPassword) { Value = rdpInfo.Password });
                    mstscs.Add(mstsc);
                }
                timeSlot.Add(mstscs);
            }
            
            return timeSlot;
        }

        /// <summary>
        /// Connect to RDP info
        /// </summary>
        /// <param name="mstscInfo">remote desktop info</param>
        public static void ConnectToRemote(MstscInfo mstscInfo)
        {
            // Create the ProcessInfo object 
            Process process = new Process()
            {
                StartInfo = {
                    FileName = Environment.ExpandEnvironmentVariables("%SystemRoot%\\system32\\cmdkey.exe"),
                    Arguments = string.Format("/generic:TERMSRV/{0} /user:{1} /pass:{2}", QuoteArgument(mstscInfo.Ip), QuoteArgument(mstscInfo.Username), QuoteArgument(mstscInfo.Password)),
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            // Start the process
            process.Start();
            process.WaitForExit();

            // The same Process object is reused; cmdkey has exited, so the credential is stored
            // before mstsc starts.
            process.StartInfo.FileName = Environment.ExpandEnvironmentVariables("%SystemRoot%\\system32\\mstsc.exe");
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // /f opens full screen, /v: names the server.
            process.StartInfo.Arguments = string.Format("/f /v:{0}", QuoteArgument(mstscInfo.Ip));
            process.Start();
            process.Dispose();
        }

        /// <summary>
        /// Quote a value so that it is passed as a single command line argument
        /// </summary>
        static string QuoteArgument(string value)
        {
            // Null becomes an empty quoted argument so the argument count stays fixed.
            if (value == null)
                return "\"\"";
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            // Follows the Windows command line rules: backslashes count as literal unless they
            // precede a quote. Example: a\"b becomes "a\\\"b".
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before a quote are doubled and one more escapes the quote itself.
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote, for
            // example c:\ becomes "c:\\".
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        static void GetRsa()
        {
            if (rsaKey == null)
            {
                RSA rsa = RSA.Create();
                // The key file must hold an RSA key in XML form with the private part, which
                // decryption needs. The key is kept only once it has loaded.
                rsa.FromXmlString(File.ReadAllText(strKeyFile));
                rsaKey = rsa;
            }
        }

        /// <summary>
        /// Convert XDocument to XmlDocument
        /// </summary>
        static XmlDocument ToXmlDocument(XDocument xDocument)
        {
            XmlDocument xmlDocument = new XmlDocument();
            using (var xmlReader = xDocument.CreateReader())
            {
                xmlDocument.Load(xmlReader);
            }
            return xmlDocument;
        }

        /// <summary>
        /// Convert XmlDocument to XDocument
        /// </summary>
        static XDocument ToXDocument(this XmlDocument xmlDocument)
        {
            using (var nodeReader = new XmlNodeReader(xmlDocument))
            {
                // Skips to the root element so XDocument.Load gets element content.
                nodeReader.MoveToContent();
                return XDocument.Load(nodeReader);
            }
        }

        /// <summary>
        /// Encrypt section
        /// </summary>
        /// <param name="ElementToEncrypt">element to encrypt</param>
        /// <param name="Alg">public key</param>
        /// <param name="KeyName">key name for the private key</param>
        static XDocument Encrypt(XDocument xDocument, string ElementToEncrypt, RSA Alg, String KeyName)
        {
            XmlDocument Doc = ToXmlDocument(xDocument);
            // Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (ElementToEncrypt == null)
                throw new ArgumentNullException("ElementToEncrypt");
            if (Alg == null)
                throw new ArgumentNullException("Alg");

            ////////////////////////////////////////////////
            // Find the specified element in the XmlDocument
            // object and create a new XmlElemnt object.
            ////////////////////////////////////////////////

            XmlElement elementToEncrypt = Doc.GetElementsByTagName(ElementToEncrypt)[0] as XmlElement;

            // Throw an XmlException if the element was not found.
            if (elementToEncrypt == null)
                throw new XmlException("The specified element was not found");

            ////////////////////////////////////////////////
            // Create a new Aes object.  
            // This object symmetric key to encrypt our XML with
            ////////////////////////////////////////////////

            var sessionKey = Aes.Create();
            // Must stay 256 to match the aes256-cbc method declared below.
            sessionKey.KeySize = 256;

            ////////////////////////////////////////////////
            // Create a new EncryptedXml object.
            ////////////////////////////////////////////////

            EncryptedXml exml = new EncryptedXml();

            // Encrypt the element using the symmetric key.
            byte[] rgbOutput = exml.EncryptData(elementToEncrypt, sessionKey, false);

            ////////////////////////////////////////////////
            // Upate the Xml with the new encrypted data.
            ////////////////////////////////////////////////

            // Create an EncryptedData object and populate it.
            EncryptedData ed = new EncryptedData();

            // Specify the namespace URI for XML encryption elements.   
            ed.Type = EncryptedXml.XmlEncElementUrl;

            // Specify the namespace URI to indicate the encryption method.
            ed.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);

            // create a new encrypted key containing key that was generated by a SymmetricAlgorithm instance
            // and encrypted with RSA
            EncryptedKey ek = new EncryptedKey();
            // false selects PKCS#1 v1.5 padding, matching XmlEncRSA15Url set on the key below.
            byte[] encryptedKey = EncryptedXml.EncryptKey(sessionKey.Key, Alg, false);
            ek.CipherData = new CipherData(encryptedKey);
            ek.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);

            // Set the KeyInfo element to specify the name of the RSA key. Create a new key name clause
            ed.KeyInfo = new KeyInfo();

            KeyInfoName kin = new KeyInfoName();
            kin.Value = KeyName;
            // The key name goes on the EncryptedKey so Decrypt can map it to the RSA key through
            // AddKeyNameMapping.
            ek.KeyInfo.AddClause(kin);
            ed.KeyInfo.AddClause(new KeyInfoEncryptedKey(ek));
            // Add the encrypted element data to the  
            // EncryptedData object.
            ed.CipherData.CipherValue = rgbOutput;
            //Replace element
            EncryptedXml.ReplaceElement(elementToEncrypt, ed, false);

            return ToXDocument(Doc);
        }

        /// <summary>
        /// Decrypt Xml
        /// </summary>
        /// <param name="Alg">private key</param>
        /// <param name="KeyName">private key name</param>
        static XDocument Decrypt(XDocument xDocument, RSA Alg, String KeyName)
        {
            XmlDocument Doc = ToXmlDocument(xDocument);
            // Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (Alg == null)
                throw new ArgumentNullException("Alg");
            if (KeyName == null)
                throw new ArgumentNullException("KeyName");
            ////////////////////////////////////////////////
            // Create a new EncryptedXml object.
            ////////////////////////////////////////////////
            EncryptedXml exml = new EncryptedXml(Doc);

            // Add a key-name mapping.
            // This method can only decrypt documents
            // that present the specified key name.
            exml.AddKeyNameMapping(KeyName, Alg);

            // Decrypt the element.  
            exml.DecryptDocument();

            return ToXDocument(Doc);
        }

        /// <summary>
        /// Add full control access to file
        /// </summary>
        public static void AddFileSecurity()
        {
            // Get a FileSecurity object that represents the current security settings.
            FileSecurity fSecurity = File.GetAccessControl(XmlFile);
            // Add the FileSystemAccessRule for the current account to the security settings.  
            fSecurity.AddAccessRule(new FileSystemAccessRule(Environment.UserDomainName + "\\" + Environment.UserName, FileSystemRights.FullControl, AccessControlType.Allow));
            // Set the new access settings.
            File.SetAccessControl(XmlFile, fSecurity);
        }
    }
}
