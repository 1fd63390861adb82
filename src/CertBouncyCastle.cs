/*
 * Drives a PKCS#11 token through the life of a certificate on the device. It checks what the token
 * holds, generates a key pair and a token-signed PKCS#10 request, imports the issued certificate
 * beside its private key, and lets data be signed only when the token holds a single end-entity
 * certificate. Each public method loads the provider's PKCS#11 library from
 * CryptoServiceProvider.Dll and picks the first present slot whose token answers GetTokenInfo
 * without CKR_TOKEN_NOT_RECOGNIZED. It then opens a read-write session and logs in with the given
 * PIN or with one entered in InteropPinForm. CreateRequest first calls GenerateKeyPair and then
 * passes the PIN, key label and slot index it hands back to Pkcs10CertificationRequest_pkcs11.
 * SignData first calls GetTokenInfoWithCert, whose certificate body is returned along with the
 * signature. Failures come back as logged, numeric or empty results, optionally with a message
 * box, rather than as exceptions.
 */
using System;
using System.Text;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Windows.Forms;

using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;

namespace RequestGenerator
{
    /// <summary>
    /// Holds only static methods and no fields, so every call loads its own library instance and
    /// opens its own session, and nothing carries over from one call to the next except what a
    /// caller passes along (PIN, label, slot index).
    /// </summary>
    class CertBouncyCastle
    {
        /// <summary>
        /// Checks that a token can take a new key. It returns ErrorCode 0 with TokenSerial and
        /// TokenPIN filled when a token is found, a PIN is accepted and no stored certificate lacks
        /// the root CA name searched for below. ErrorCode 0 together with CertExists true means an
        /// end-entity certificate is already on the token. The other codes are 1 for no library
        /// path, 2 for no usable token, 3 for no PIN and 500 for an unexpected exception.
        /// </summary>
        public static TokenInfoResp GetTokenInfo(CryptoServiceProvider CSPObj, string PIN = "", bool showmessage = false)
        {
            // Every field starts at its success value, so each early return only overwrites
            // ErrorCode and ErrorMessage. TokenSerial may already be filled when a later step
            // fails.
            TokenInfoResp resp = new TokenInfoResp() { ErrorCode = 0, ErrorMessage = "", CertExists = false, TokenPIN = "", TokenSerial = "" };

            string provider = CSPObj.Name;

            try
            {
                string userPin = "";

                string dllPath = CSPObj.Dll;

                // An empty Dll string means the provider has no library configured. The method
                // stops before anything is loaded, and the message box appears only when
                // showmessage is true.
                if (dllPath == "")
                {
                    Log.AddError("GetTokenInfo", "Dll not found", "");
                    if (showmessage)
                    {
                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                        System.Windows.Forms.MessageBox.Show("Dll tapılmadı. (Dll not found)");
                    }
                    resp.ErrorCode = 1;
                    resp.ErrorMessage = "Dll tapılmadı. (Dll not found)";
                    return resp;
                }

                // Loads the vendor library for this call only. Leaving the using block disposes
                // the Pkcs11 object and releases the library, so no slot, session or handle from
                // it may be kept past the block.
                using (Pkcs11 pkcs11 = new Pkcs11(dllPath, AppType.SingleThreaded))
                {
                    Slot slot = null;

                    // Lists only slots that report a token present. Its order is the one that slot
                    // indexes elsewhere, such as slotInd in GenerateKeyPair, refer to.
                    List<Slot> slotList = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                    if (slotList == null || slotList.Count == 0)
                    {
                        Log.AddError("GetTokenInfo", "Token not found", "");
                        if (showmessage)
                        {
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            System.Windows.Forms.MessageBox.Show("Token tapılmadı. (Token not found)");
                        }
                        resp.ErrorCode = 2;
                        resp.ErrorMessage = "Token tapılmadı. (Token not found)";
                        return resp;
                    }

                    slot = null;
                    // Takes the first slot whose token answers GetTokenInfo. A token the library
                    // cannot read throws an exception whose message contains
                    // CKR_TOKEN_NOT_RECOGNIZED and is skipped. Any other exception is rethrown to
                    // the outer catch and ends with ErrorCode 500.
                    for (int i = 0; i < slotList.Count; i++)
                    {
                        try
                        {
                            //Token serial no
                            string serialNo = slotList[i].GetTokenInfo().SerialNumber.Trim();
                            // Trim does not remove NUL padding, so NULs are turned into spaces and
                            // the string is trimmed again. For example "A1B2  \0\0" stays
                            // unchanged after the first Trim, becomes "A1B2    " after Replace,
                            // and ends as "A1B2".
                            serialNo = serialNo.Replace('\0', ' ');
                            serialNo = serialNo.Trim();
                            resp.TokenSerial = serialNo;

                            //Find slot
                            slot = slotList[i];
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains("CKR_TOKEN_NOT_RECOGNIZED"))
                                throw;
                        }
                    }

                    // Reached only when every present slot held a token the library did not
                    // recognize.
                    if (slot == null)
                    {
                        Log.AddError("GetTokenInfo", "Token (selected type) not found", "");
                        if (showmessage)
                        {
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            System.Windows.Forms.MessageBox.Show("Seçilmiş tip token tapılmadı. (Token not found)");
                        }
                        resp.ErrorCode = 2;
                        resp.ErrorMessage = "Seçilmiş tip token tapılmadı. (Token not found)";
                        return resp;
                    }

                    try
                    {
                        // Open RW session
                        Log.Add("GetTokenInfo", "GetTokenInfo. OpenSession", "", false);
                        // Opened read-write and closed when the using block is left, on every
                        // return path inside it.
                        using (Session session = slot.OpenSession(SessionType.ReadWrite))
                        {
                            // A supplied PIN is tried first. CKR_USER_ALREADY_LOGGED_IN also
                            // counts as success. Any other Pkcs11Exception, such as a wrong PIN,
                            // is swallowed and leaves userPin empty, so the dialog below is shown
                            // instead. Exceptions of other types go to the session catch.
                            if (PIN != "")
                            {
                                try
                                {
                                    session.Login(CKU.CKU_USER, PIN);
                                    userPin = PIN;
                                }
                                catch (Pkcs11Exception ex)
                                {
                                    if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                                    {
                                        userPin = PIN;
                                    }

                                }
                            }

                            // Falls back to the PIN dialog, which receives the open session, the
                            // provider name and the token label. Only an OK result yields a PIN,
                            // taken from the form's Pin property.
                            if (userPin == "")
                            {
                                //User PIN
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                InteropPinForm pinForm = new InteropPinForm(session, provider, slot.GetTokenInfo().Label);
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                pinForm.ShowDialog();
                                if (pinForm.DialogResult == DialogResult.OK)
                                {
                                    userPin = pinForm.Pin;
                                }
                                else
                                {
                                    userPin = "";
                                }
                            }

                            // Empty here means either a cancelled dialog or an empty PIN from it.
                            // Both are reported as an incorrect PIN with ErrorCode 3.
                            if (userPin == "")
                            {
                                Log.AddError("GetTokenInfo", "Incorrect PIN", "");
                                if (showmessage)
                                {
                                    Program.SetForegroundWindow(Program.GetConsoleWindow());
                                    System.Windows.Forms.MessageBox.Show("PIN düzgün deyil. (Incorrect PIN)");
                                }
                                resp.ErrorCode = 3;
                                resp.ErrorMessage = "PIN düzgün deyil. (Incorrect PIN)";
                                return resp;
                            }
                            else
                            {
                                // The accepted PIN goes back to the caller in TokenPIN along with
                                // the serial.
                                resp.TokenPIN = userPin;
                            }

                            Log.Add("GetTokenInfo", "GetTokenInfo. PIN entered", "", false);

                            // Check if any certificate exists on token. If exists then thre is no nedd to create new certificate
                            List<ObjectAttribute> attributes = new List<ObjectAttribute>();
                            // Matches certificate objects stored on the token itself (CKA_TOKEN
                            // true), not session objects.
                            attributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                            attributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));

                            List<ObjectHandle> foundObjects = session.FindAllObjects(attributes);
                            if (foundObjects.Count > 0)
                            {
                                string ErrMsg = "Bu tokendə artıq bir sertifikat var. Hər bir tokendə yalnız bir sertifikat ola bilər. (Only one certificate per token is allowed)";
                                bool cont = false;
                                // Each certificate's raw CKA_VALUE is read as text and searched
                                // for the root CA name. The loop stops at the first certificate
                                // that lacks it, so cont ends true exactly when at least one
                                // stored certificate is not that root. A token holding only root
                                // certificates leaves cont false and the method succeeds.
                                for (int z = 0; z < foundObjects.Count; z++)
                                {
                                    List<CKA> certAttributes = new List<CKA>();
                                    certAttributes.Add(CKA.CKA_LABEL);
                                    certAttributes.Add(CKA.CKA_CERTIFICATE_TYPE);
                                    certAttributes.Add(CKA.CKA_CLASS);
                                    certAttributes.Add(CKA.CKA_VALUE);

                                    List<ObjectAttribute> certificateResults = session.GetAttributeValue(foundObjects[z], certAttributes);
                                    string labelHex = BitConverter.ToString(certificateResults[0].GetValueAsByteArray());
                                    string certTypeHex = BitConverter.ToString(certificateResults[1].GetValueAsByteArray());
                                    string classHex = BitConverter.ToString(certificateResults[2].GetValueAsByteArray());
                                    if (certificateResults[3].GetValueAsString().Contains("AZ Root Authority (RCA)"))
                                    {
                                        cont = false;
                                    }
                                    else
                                    {
                                        cont = true;
                                        break;
                                    }
                                }
                                // An end-entity certificate is not reported as an error. The
                                // method returns ErrorCode 0 with CertExists true, and refusing
                                // further work is left to the caller.
                                if (cont)
                                {
                                    Log.AddError("GetTokenInfo", "Only one certificate per token is allowed", "");
                                    if (showmessage)
                                    {
                                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                                        System.Windows.Forms.MessageBox.Show(ErrMsg);
                                    }
                                    resp.CertExists = true;
                                    return resp;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception whose message contains C_CloseSession is ignored, and
                        // control falls through to the final return with resp as it stands, which
                        // is normally ErrorCode 0. Any other exception is logged and returned as
                        // ErrorCode 500 with its message.
                        if (!ex.Message.Contains("C_CloseSession"))
                        {
                            Log.AddError("GetTokenInfo", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                            if (showmessage)
                            {
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                System.Windows.Forms.MessageBox.Show("Token məlumatının götürülməsində səhv oldu: " + ex.Message);
                            }
                            resp.ErrorCode = 500;
                            resp.ErrorMessage = "Token məlumatının götürülməsində səhv oldu: " + ex.Message;

                            return resp;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses the same C_CloseSession filter as the inner catch. This one also covers
                // loading the library, listing slots and errors rethrown by the slot scan, and it
                // uses a different message text.
                if (!ex.Message.Contains("C_CloseSession"))
                {
                    Log.AddError("GetTokenInfo", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                    if (showmessage)
                    {
                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                        System.Windows.Forms.MessageBox.Show("Token yoxlanmasında səhv oldu: " + ex.Message);
                    }
                    resp.ErrorCode = 500;
                    resp.ErrorMessage = "Token yoxlanmasında səhv oldu: " + ex.Message;

                    return resp;
                }
            }

            // Reached after full success or after an ignored C_CloseSession exception.
            return resp;
        }

        /// <summary>
        /// Runs the same library, slot and login steps as GetTokenInfo, then requires exactly one
        /// end-entity certificate and describes it in resp. The description covers the Base64 body,
        /// the validity period, a hex serial, the issuer and subject fields and the extended key
        /// usages. Certificates whose subject CN equals one of three excluded CA names are not
        /// counted. The error codes match GetTokenInfo's, with 4 added for a count other than one.
        /// </summary>
        public static TokenInfoResp GetTokenInfoWithCert(CryptoServiceProvider CSPObj, string PIN = "", bool showmessage = false)
        {
            // Starts from the success state. CertExists is reset again before counting, so only
            // the counting loop can set it.
            TokenInfoResp resp = new TokenInfoResp() { ErrorCode = 0, ErrorMessage = "", CertExists = false, TokenPIN = "", TokenSerial = "" };

            string provider = CSPObj.Name;

            try
            {
                string userPin = "";

                string dllPath = CSPObj.Dll;

                if (dllPath == "")
                {
                    Log.AddError("GetTokenInfoWithCert", "Dll not found", "");
                    if (showmessage)
                    {
                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                        System.Windows.Forms.MessageBox.Show("Dll tapılmadı. (Dll not found)");
                    }
                    resp.ErrorCode = 1;
                    resp.ErrorMessage = "Dll tapılmadı. (Dll not found)";
                    return resp;
                }

                // The library instance lives only for this block, as in GetTokenInfo.
                using (Pkcs11 pkcs11 = new Pkcs11(dllPath, AppType.SingleThreaded))
                {
                    Slot slot = null;

                    List<Slot> slotList = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                    if (slotList == null || slotList.Count == 0)
                    {
                        Log.AddError("GetTokenInfoWithCert", "Token not found", "");
                        if (showmessage)
                        {
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            System.Windows.Forms.MessageBox.Show("Token tapılmadı. (Token not found)");
                        }
                        resp.ErrorCode = 2;
                        resp.ErrorMessage = "Token tapılmadı. (Token not found)";
                        return resp;
                    }

                    slot = null;
                    // Uses the same slot rule as GetTokenInfo: the first present token the library
                    // recognizes wins, and its serial is stored without spaces or NUL padding.
                    for (int i = 0; i < slotList.Count; i++)
                    {
                        try
                        {
                            //Token serial no
                            string serialNo = slotList[i].GetTokenInfo().SerialNumber.Trim();
                            serialNo = serialNo.Replace('\0', ' ');
                            serialNo = serialNo.Trim();
                            resp.TokenSerial = serialNo;

                            //Find slot
                            slot = slotList[i];
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains("CKR_TOKEN_NOT_RECOGNIZED"))
                                throw;
                        }
                    }

                    // Every present token was unrecognized, so ErrorCode 2 is returned with the
                    // "selected type" message.
                    if (slot == null)
                    {
                        Log.AddError("GetTokenInfoWithCert", "Token (selected type) not found", "");
                        if (showmessage)
                        {
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            System.Windows.Forms.MessageBox.Show("Seçilmiş tip token tapılmadı. (Token not found)");
                        }
                        resp.ErrorCode = 2;
                        resp.ErrorMessage = "Seçilmiş tip token tapılmadı. (Token not found)";
                        return resp;
                    }

                    try
                    {
                        // Open RW session
                        Log.Add("GetTokenInfoWithCert", "GetTokenInfo. OpenSession", "", false);
                        using (Session session = slot.OpenSession(SessionType.ReadWrite))
                        {
                            // Handles the PIN as GetTokenInfo does: a login error other than
                            // already-logged-in is swallowed, leaving userPin empty, so the dialog
                            // is shown.
                            if (PIN != "")
                            {
                                try
                                {
                                    session.Login(CKU.CKU_USER, PIN);
                                    userPin = PIN;
                                }
                                catch (Pkcs11Exception ex)
                                {
                                    if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                                    {
                                        userPin = PIN;
                                    }

                                }
                            }

                            if (userPin == "")
                            {
                                //User PIN
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                InteropPinForm pinForm = new InteropPinForm(session, provider, slot.GetTokenInfo().Label);
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                pinForm.ShowDialog();
                                if (pinForm.DialogResult == DialogResult.OK)
                                {
                                    userPin = pinForm.Pin;
                                }
                                else
                                {
                                    userPin = "";
                                }
                            }

                            // A cancelled dialog or an empty PIN ends the method with ErrorCode 3
                            // before any certificate is read.
                            if (userPin == "")
                            {
                                Log.AddError("GetTokenInfoWithCert", "Incorrect PIN", "");
                                if (showmessage)
                                {
                                    Program.SetForegroundWindow(Program.GetConsoleWindow());
                                    System.Windows.Forms.MessageBox.Show("PIN düzgün deyil. (Incorrect PIN)");
                                }
                                resp.ErrorCode = 3;
                                resp.ErrorMessage = "PIN düzgün deyil. (Incorrect PIN)";
                                return resp;
                            }
                            else
                            {
                                resp.TokenPIN = userPin;
                            }

                            Log.Add("GetTokenInfoWithCert", "GetTokenInfo. PIN entered", "", false);

                            List<ObjectAttribute> attributes = new List<ObjectAttribute>();
                            attributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                            attributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));
                            // Every token certificate object found is parsed with BouncyCastle. A
                            // CKA_VALUE that is not a DER certificate throws, and the session
                            // catch turns that into ErrorCode 500.
                            List<ObjectHandle> foundObjects = session.FindAllObjects(attributes);
                            // CertCount counts only certificates that pass the CN filter.
                            // CertExists also serves as a flag that the response fields have
                            // already been filled.
                            int CertCount = 0;
                            resp.CertExists = false;
                            for (int i = 0; i < foundObjects.Count; i++)
                            {
                                List<CKA> certAttributes = new List<CKA>();
                                certAttributes.Add(CKA.CKA_LABEL);
                                certAttributes.Add(CKA.CKA_CERTIFICATE_TYPE);
                                certAttributes.Add(CKA.CKA_CLASS);
                                certAttributes.Add(CKA.CKA_VALUE);

                                List<ObjectAttribute> certificateResults = session.GetAttributeValue(foundObjects[i], certAttributes);

                                string labelHex = BitConverter.ToString(certificateResults[0].GetValueAsByteArray());
                                string certTypeHex = BitConverter.ToString(certificateResults[1].GetValueAsByteArray());
                                string classHex = BitConverter.ToString(certificateResults[2].GetValueAsByteArray());
                                string valueText = certificateResults[3].GetValueAsString();
                                byte[] certBodyByte = certificateResults[3].GetValueAsByteArray();

                                Log.Add("GetTokenInfoWithCert", "Before Parse certificate", "", false);
                                X509CertificateParser cerP = new X509CertificateParser();
                                Org.BouncyCastle.X509.X509Certificate _cert = cerP.ReadCertificate(certBodyByte);
                                Log.Add("GetTokenInfoWithCert", "After Parse certificate", "", false);
                                // The value CryptoTools.GetCN returns for the subject DN is
                                // compared exactly and case-sensitively with three literals.
                                // GetTokenInfo instead searches the raw certificate bytes for a
                                // substring.
                                string _CN = CryptoTools.GetCN(_cert.SubjectDN);
                                if ((_CN != "AZ Root Authority (RCA)") && (_CN != "AZ Policy Authority (PCA)") && _CN != "ARMB DRAVONIA")
                                {
                                    CertCount += 1;
                                    // Only the first counted certificate fills the response. A
                                    // second one still raises CertCount and leads to ErrorCode 4,
                                    // but the first one's fields stay in resp.
                                    if (!resp.CertExists)
                                    {
                                        resp.CertExists = true;
                                        resp.CertBodyBase64 = Convert.ToBase64String(certBodyByte);
                                        resp.CertIsValidNow = _cert.IsValidNow;
                                        resp.CertIsValidNotBefore = _cert.NotBefore;
                                        resp.CertIsValidNotAfter = _cert.NotAfter;
                                        // The serial is written in uppercase hex without leading
                                        // zeros: 255 becomes "FF" and 4096 becomes "1000".
                                        resp.CertSerialNo = _cert.SerialNumber.ToString(16).ToUpperInvariant();
                                        CryptoTools.GetIssuerFields(_cert.IssuerDN, ref resp);
                                        CryptoTools.GetSubjectFields(_cert.SubjectDN, ref resp);

                                        resp.CertExtendedKeyUsages = new List<string>();
                                        // BouncyCastle returns null when the certificate has no
                                        // EKU extension. The fallback to an empty list keeps
                                        // CertExtendedKeyUsages non-null for every described
                                        // certificate.
                                        foreach (var oid in _cert.GetExtendedKeyUsage() ?? new List<object>())
                                        {
                                            resp.CertExtendedKeyUsages.Add(oid.ToString());
                                        }
                                        // Compares exactly with the dotted OID text that
                                        // oid.ToString() produces, so a certificate with no EKU
                                        // extension gives false.
                                        resp.CertHasDocumentSigningEKU = resp.CertExtendedKeyUsages.Contains("1.3.6.1.4.1.311.10.3.12");
                                    }
                                }
                            }
                            // Zero certificates and two or more both give ErrorCode 4, with
                            // different messages. TokenSerial and TokenPIN are already set at this
                            // point, and with two or more certificates so are the fields of the
                            // first.
                            if (CertCount != 1)
                            {
                                string ErrMsg = "Tokendə bir sertifikat olmalıdır. (Token must contain one certificate)";
                                if(CertCount==0)
                                {
                                    ErrMsg = "Tokendə sertifikat tapılmadı. (No certificate found in the token)";
                                }
                                Log.AddError("GetTokenInfoWithCert", "Token must contain one certificate. Count: " + CertCount, "");
                                if (showmessage)
                                {
                                    Program.SetForegroundWindow(Program.GetConsoleWindow());
                                    System.Windows.Forms.MessageBox.Show(ErrMsg);
                                }
                                resp.ErrorCode = 4;
                                resp.ErrorMessage = ErrMsg;
                                return resp;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception containing C_CloseSession falls through to the final return
                        // with ErrorCode 0 and whatever fields were already filled.
                        if (!ex.Message.Contains("C_CloseSession"))
                        {
                            Log.AddError("GetTokenInfoWithCert", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                            if (showmessage)
                            {
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                System.Windows.Forms.MessageBox.Show("Token məlumatının götürülməsində səhv oldu: " + ex.Message);
                            }
                            resp.ErrorCode = 500;
                            resp.ErrorMessage = "Token məlumatının götürülməsində səhv oldu: " + ex.Message;

                            return resp;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers the library load and errors rethrown from the slot scan,
                // and its message text differs from the inner one.
                if (!ex.Message.Contains("C_CloseSession"))
                {
                    Log.AddError("GetTokenInfoWithCert", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                    if (showmessage)
                    {
                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                        System.Windows.Forms.MessageBox.Show("Token yoxlanmasında səhv oldu: " + ex.Message);
                    }
                    resp.ErrorCode = 500;
                    resp.ErrorMessage = "Token yoxlanmasında səhv oldu: " + ex.Message;

                    return resp;
                }
            }

            // Success returns resp with ErrorCode 0, CertExists true and the certificate fields
            // filled.
            return resp;
        }

        /// <summary>
        /// Signs Base64-encoded data only after GetTokenInfoWithCert, called with the same PIN and
        /// showmessage, has found exactly one end-entity certificate. Error codes from that check
        /// (1, 2, 3, 4 or 500) are passed through unchanged. A failure while decoding or signing
        /// gives 500.
        /// </summary>
        public static ProofResp SignData(CryptoServiceProvider CSPObj, string data, string PIN = "", bool showmessage = false)
        {
            ProofResp resp = new ProofResp();
            // This check decides whether signing goes ahead at all, and it supplies the
            // certificate returned as signerCert.
            TokenInfoResp tokenInfo = GetTokenInfoWithCert(CSPObj, PIN, showmessage);
            if (tokenInfo.ErrorCode != 0)
            {
                resp.ErrorCode = tokenInfo.ErrorCode;
                resp.ErrorMessage = tokenInfo.ErrorMessage;
                return resp;
            }

            try
            {
                // data must be Base64 of UTF-8 text. For example "aGVsbG8=" decodes to "hello".
                // Malformed Base64 throws a FormatException, which the catch below turns into 500.
                string clientSessionData = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data));
                // DRAVONIASigner.SignData receives the decoded text, not the raw bytes, and its
                // result is stored in resp.signature as returned.
                string signature = DRAVONIASigner.SignData(clientSessionData);

                resp.ErrorCode = 0;
                resp.ErrorMessage = "";
                resp.signature = signature;
                resp.signerCert = tokenInfo.CertBodyBase64;
                // createDate is local time taken from DateTime.Now when the response is filled.
                resp.createDate = System.DateTime.Now;

                return resp;
            }
            catch (Exception ex)
            {
                // Only the decoding and signing step is covered here. Failures in the token check
                // were already reported by GetTokenInfoWithCert.
                Log.AddError("SignData", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                if (showmessage)
                {
                    Program.SetForegroundWindow(Program.GetConsoleWindow());
                    System.Windows.Forms.MessageBox.Show("İmzalamada səhv oldu: " + ex.Message);
                }
                resp.ErrorCode = 500;
                resp.ErrorMessage = "İmzalamada səhv oldu: " + ex.Message;

                return resp;
            }
        }


        /// <summary>
        /// Returns the serial of the first recognized present token without logging in, or "" on
        /// any failure. Callers therefore cannot tell the failure kinds apart from the return
        /// value; details go to the log and, by default, to a message box.
        /// </summary>
        public static string GetTokenSerial(CryptoServiceProvider CSPObj, bool showmessage = true)
        {
            try
            {
                string dllPath = CSPObj.Dll;

                if (dllPath == "")
                {
                    Log.AddError("GetTokenSerial", "Dll not found", "");
                    if (showmessage)
                    {
                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                        System.Windows.Forms.MessageBox.Show("Dll tapılmadı. (Dll not found)");
                    }
                    return "";
                }

                using (Pkcs11 pkcs11 = new Pkcs11(dllPath, AppType.SingleThreaded))
                {
                    Slot slot = null;

                    // An empty slot list gives "" at once.
                    List<Slot> slotList = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                    if (slotList == null || slotList.Count == 0)
                    {
                        Log.AddError("GetTokenSerial", "Token not found", "");
                        if (showmessage)
                        {
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            System.Windows.Forms.MessageBox.Show("Token tapılmadı. (Token not found)");
                        }
                        return "";
                    }

                    slot = null;
                    // Only probes GetTokenInfo for the CKR_TOKEN_NOT_RECOGNIZED case here. The
                    // serial is read again from the chosen slot after the loop.
                    for (int i = 0; i < slotList.Count; i++)
                    {
                        try
                        {
                            //Find slot
                            slotList[i].GetTokenInfo();
                            slot = slotList[i];
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains("CKR_TOKEN_NOT_RECOGNIZED"))
                                throw;
                        }
                    }

                    // Every present token was unrecognized, so "" is returned.
                    if (slot == null)
                    {
                        Log.AddError("GetTokenSerial", "Token (selected type) not found", "");
                        if (showmessage)
                        {
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            System.Windows.Forms.MessageBox.Show("Seçilmiş tip token tapılmadı. (Token not found)");
                        }
                        return "";
                    }

                    //Token serial no
                    return slot.GetTokenInfo().SerialNumber.Trim().Replace('\0', ' ').Trim();
                }
            }
            catch (Exception ex)
            {
                // Exceptions whose message contains C_CloseSession are dropped without logging.
                // Every exception path ends at the "" below.
                if (!ex.Message.Contains("C_CloseSession"))
                {
                    Log.AddError("GetTokenSerial", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                    if (showmessage)
                    {
                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                        System.Windows.Forms.MessageBox.Show("Token seriya nömrəsi oxunmasında səhv oldu: " + ex.Message);
                    }
                }
            }

            // Reached only after an exception, because every other path returns inside the using
            // block.
            return "";

        }

        /// <summary>
        /// Builds a PKCS#10 request for a key pair newly generated on the token and returns it as
        /// Base64 DER, or "" on any failure. The steps run in a fixed order: subject string, key
        /// generation (which also logs in and fixes the key label, PIN and slot), renaming of
        /// subject keys for X509Name, SAN attributes, and then the request signed through the
        /// token.
        /// </summary>
        public static string CreateRequest(CertificateRequestData request)
        {
            int keyLength = request.KeyLength;
            // request.DN is a user-type number, not a distinguished name. It chooses the subject
            // layout below and is also written into the subject as dnQualifier.
            int UserType = request.DN;
            string Surname = request.Surname;
            string Givenname = request.Givenname;
            string Country = request.Country;
            string Email = request.Email;
            string SerialNumber = request.SerialNumber;
            string CN = request.CN;
            string OU = request.OU;
            string O = request.O;
            string PIN = request.PIN;

            // Stays "" when DN is none of 1 to 5.
            string subject = "";
            if (UserType == 2)
            {
                // Type 2 leaves out O and OU. Format index {0} is the type number itself, so for
                // type 2 the string ends with ",dnQualifier=2". Every other value goes through
                // EscapeDNValue, so a comma inside a value stays literal.
                subject = string.Format("CN={6},SERIALNUMBER={5},E={4},GN={2},SN={1},C={3},dnQualifier={0}",
                                       UserType, EscapeDNValue(Surname), EscapeDNValue(Givenname), EscapeDNValue(Country), EscapeDNValue(Email), EscapeDNValue(SerialNumber), EscapeDNValue(CN));
            }
            else if ((UserType == 1) || (UserType == 3) || (UserType == 4) || (UserType == 5))
            {
                // Types 1, 3, 4 and 5 add O and OU after SERIALNUMBER. With O set to "Acme, Inc"
                // the subject contains ",O=Acme\, Inc,", so X509Name keeps it as one value.
                subject = string.Format("CN={6},SERIALNUMBER={5},O={8},OU={7},E={4},GN={2},SN={1},C={3},dnQualifier={0}",
                       UserType, EscapeDNValue(Surname), EscapeDNValue(Givenname), EscapeDNValue(Country), EscapeDNValue(Email), EscapeDNValue(SerialNumber), EscapeDNValue(CN), EscapeDNValue(OU), EscapeDNValue(O));
            }

            string csrCertificate = "";
            try
            {
                string userPin = "";
                // A 14-digit local timestamp, year to second. It becomes CKA_LABEL of both new
                // keys and is also handed to the request builder.
                string dateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                Log.Add("CreateCSR", "Before GenerateKeyPair", "", false);
                int slotInd = 0;

                // GenerateKeyPair loads its own library instance and session, and both are closed
                // again before the request is built. Only dllPath, userPin, dateTime and slotInd
                // carry over to the builder.
                string result = GenerateKeyPair(request.CSP, dateTime, request.KeyType, keyLength, request.EcParams, out userPin, PIN, out slotInd);
                Log.Add("CreateCSR", "After GenerateKeyPair", "", false);

                // userPin is the PIN handed back by key generation. It is empty when the dialog was
                // cancelled or generation stopped before login. result is "" or "/" when no key
                // pair was read back, so any of these three values means there is no key to sign
                // the request with.
                if (userPin == "" || result == "" || result == "/") { return ""; }


                // The same library path that GenerateKeyPair used.
                string dllPath = request.CSP.Dll;

                Log.Add("CreateCSR", "Before create csr request", "", false);
                // Renames attribute keys for X509Name's parser. The leading comma in ",SN=" keeps
                // SERIALNUMBER= intact, so "...,E=a,GN=b,SN=c,C=d,dnQualifier=2" becomes
                // "...,E=a,GivenName=b,Surname=c,C=d,DN=2".
                subject = subject.Replace("dnQualifier=", "DN=");
                subject = subject.Replace(",GN=", ",GivenName=");
                subject = subject.Replace(",SN=", ",Surname=");
                // The true argument makes X509Name reverse the parsed component order. The encoded
                // name therefore begins with the component written last (the DN qualifier) and
                // ends with CN.
                X509Name x509Name = new X509Name(true, subject);


                Log.Add("CreateCSR", "SAN extension", "", false);
                // Gives an empty attribute set when there are no SAN entries, otherwise a single
                // extension-request attribute.
                Asn1Set setSan = GetAttributes(request.SANDnsNames, request.SANIpAddresses);

                // The builder receives the library path, PIN, key label and slot index rather than
                // a key object. It gets both the signature algorithm name and its PKCS#11
                // mechanism number from ConvertBCSignAlg2PKCS11.
                Pkcs10CertificationRequest_pkcs11 pkcs10 =
                    new Pkcs10CertificationRequest_pkcs11(request.KeyType, request.SignatureAlgorithmName, ConvertBCSignAlg2PKCS11(request.SignatureAlgorithmName),
                    x509Name, setSan, dllPath, userPin, dateTime, slotInd);

                // Callers receive the Base64 of these DER bytes.
                Byte[] infoEncoded = pkcs10.GetEncoded(); //PKCS10
                csrCertificate = Convert.ToBase64String(infoEncoded); //PKCS10 Encoded to Base64
                Pkcs10CertificationRequest_pkcs11 pkcs10Parsed = new Pkcs10CertificationRequest_pkcs11(infoEncoded);
                Log.Add("CreateCSR", "After create csr request", "", false);

                return csrCertificate; //PKCS10 data returns with Base64 Encode.
            }
            catch (Exception ex)
            {
                // Any exception ends up here as "", including one that escapes GenerateKeyPair
                // from its slot scan or its second GetTokenInfo, the same value a cancelled PIN
                // gives. The exception is logged and printed to the console.
                Log.AddError("Exception", "Exception accured in CreateRequest function (BouncyCastle)", ex.Message + " " + ex.StackTrace);
                Console.WriteLine();
                Console.WriteLine("Exception (CreateRequest BouncyCastle): " + ex.Message);
                Console.WriteLine();
                return ""; //return empty string
            }
        }


        /// <summary>
        /// Puts a backslash before each character X509Name reads as syntax in a value (a backslash,
        /// ',', '+' and '"'), so that e.g. "Acme, Inc" stays one value. A null value gives "".
        /// </summary>
        private static string EscapeDNValue(string value)
        {
            // $0 puts the matched character back after the added backslash, so "a+b" becomes
            // "a\+b". Characters outside the class, such as '=' or ';', pass through unchanged.
            return System.Text.RegularExpressions.Regex.Replace(value ?? "", "[\\\\,+\"]", "\\$0");
        }

        /// <summary>
        /// Builds the PKCS#10 attribute set: empty when both lists are empty, otherwise one
        /// extensionRequest attribute holding a subjectAltName extension with DNS names first and
        /// IP addresses after. Both lists must be non-null, because their Count is read first.
        /// </summary>
        private static Asn1Set GetAttributes(IList<string> SANDnsNames, IList<IPAddress> SANIpAddresses)
        {

            var attrs = new DerSet();
            // The capacity is exactly the number of SAN entries to be added.
            var sanList = new List<GeneralName>(SANDnsNames.Count + SANIpAddresses.Count);
            sanList.AddRange(SANDnsNames.Select(dns => new GeneralName(GeneralName.DnsName, dns)));
            // Each IP address is passed in its text form, and GeneralName turns that text into
            // address octets for the IPAddress choice. IPv4 and IPv6 are both accepted.
            sanList.AddRange(SANIpAddresses.Select(ip => new GeneralName(GeneralName.IPAddress, ip.ToString())));
            // With no names, the empty DerSet made above is returned unchanged.
            if (sanList.Any())
            {
                var sanNames = new GeneralNames(sanList.ToArray());
                // The attribute value SET holds one Extensions SEQUENCE. That holds one Extension
                // SEQUENCE of OID and OCTET STRING, which wraps the DER of GeneralNames. No
                // critical flag is written, so the extension is non-critical by default.
                var sanX509Extension = new DerSet(new DerSequence(new DerSequence(
                    X509Extensions.SubjectAlternativeName, // Subject Alternate Names (SAN)
                    new DerOctetString(sanNames))));
                attrs = new DerSet(new DerSequence(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, sanX509Extension));
            }
            return attrs;
        }

        /// <summary>
        /// Imports an issued certificate, PEM or bare Base64, onto the token beside the private key
        /// it was issued for. It returns 0 when stored, 2 for no usable token, 3 for a cancelled
        /// PIN dialog, 4 when the token already holds any certificate, 5 when there is not exactly
        /// one matching private key, and 500 for a missing library path or any other failure.
        /// </summary>
        public static int InstallCert(CryptoServiceProvider CSPObj, string cert, string PIN)
        {
            int ErrorCode = 0;

            try
            {
                string userPin = "";
                Log.Add("InstallCert", "Before install cert", "", false);
                // Removing the PEM header and footer leaves Base64 with line breaks.
                // Convert.FromBase64String accepts those as whitespace.
                cert = cert.Replace("-----BEGIN CERTIFICATE-----", "");
                cert = cert.Replace("-----END CERTIFICATE-----", "");
                cert = cert.Trim();


                string provider = CSPObj.Name;
                string dllPath = CSPObj.Dll;

                // This method always shows the missing-library box. Its later refusals only log.
                if (dllPath == "")
                {
                    Log.AddError("InstallCert", "Dll not found", "");
                    Program.SetForegroundWindow(Program.GetConsoleWindow());
                    System.Windows.Forms.MessageBox.Show("Dll tapılmadı. (Dll not found)");
                    ErrorCode = 500;
                    return ErrorCode;
                }

                using (Pkcs11 pkcs11 = new Pkcs11(dllPath, AppType.SingleThreaded))
                {
                    Slot slot = null;

                    List<Slot> slotList = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                    // Unlike the other methods, no message box is shown here. The caller sees only
                    // code 2.
                    if (slotList == null || slotList.Count == 0)
                    {
                        Log.AddError("InstallCert", "Token not found", "");
                        ErrorCode = 2;
                        return ErrorCode;
                    }

                    slot = null;
                    // Uses the same first-recognized-slot rule as the other methods. The serial is
                    // read and discarded only to probe the token.
                    for (int i = 0; i < slotList.Count; i++)
                    {
                        try
                        {
                            //Token serial no
                            slotList[i].GetTokenInfo().SerialNumber.Trim().Replace('\0', ' ').Trim();
                            //Find slot
                            slot = slotList[i];
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains("CKR_TOKEN_NOT_RECOGNIZED"))
                                throw;
                        }
                    }

                    if (slot == null)
                    {
                        Log.AddError("InstallCert", "Token (selected type) not found", "");
                        ErrorCode = 2;
                        return ErrorCode;
                    }


                    // Reads the token info once more outside the session try. An exception here,
                    // for example from a token removed since the scan, goes to the outermost catch
                    // and gives 500.
                    slot.GetTokenInfo();

                    try
                    {
                        // Open RW session
                        Log.Add("InstallCert", "OpenSession", "", false);
                        using (Session session = slot.OpenSession(SessionType.ReadWrite))
                        {
                            // Handles the PIN as the other methods do: a login error other than
                            // already-logged-in is swallowed, leaving userPin empty, so the dialog
                            // is shown.
                            if (PIN != "")
                            {
                                try
                                {
                                    session.Login(CKU.CKU_USER, PIN);
                                    userPin = PIN;
                                }
                                catch (Pkcs11Exception ex)
                                {
                                    if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                                    {
                                        userPin = PIN;
                                    }
                                }
                            }

                            // Cancelling the dialog returns 3 at once. The using block still
                            // closes the session.
                            if (userPin == "")
                            {
                                //User PIN
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                InteropPinForm pinForm = new InteropPinForm(session, provider, slot.GetTokenInfo().Label);
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                pinForm.ShowDialog();
                                if (pinForm.DialogResult == DialogResult.OK)
                                {
                                    userPin = pinForm.Pin;
                                }
                                else
                                {
                                    userPin = "";
                                    ErrorCode = 3;
                                    return ErrorCode;
                                }
                            }

                            Log.Add("InstallCert", "PIN entered", "", false);

                            // Check if any certificate exists on token. If exists then thre is no nedd to create new certificate
                            List<ObjectAttribute> attributes = new List<ObjectAttribute>();
                            attributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                            attributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));
                            List<ObjectHandle> foundObjects = session.FindAllObjects(attributes);
                            // Any certificate object blocks the import, including the CA
                            // certificates that GetTokenInfo and GetTokenInfoWithCert let through.
                            if (foundObjects.Count > 0)
                            {
                                Log.AddError("InstallCert", "Token already has certifikate in it", "");
                                ErrorCode = 4;
                                return ErrorCode;
                            }


                            //Certificate Value
                            byte[] certByteValue = Convert.FromBase64String(cert);

                            Log.Add("InstallCert", "Before ImportCertificate", "", false);
                            // Parsing, key lookup and object creation share this try. Any failure
                            // in them logs and returns 500 without the Logout below, and the using
                            // block then closes the session.
                            try
                            {
                                Log.Add("InstallCert", "Before Parse certificate", "", false);
                                X509CertificateParser cerP = new X509CertificateParser();
                                Org.BouncyCastle.X509.X509Certificate _cert = cerP.ReadCertificate(certByteValue);
                                Log.Add("InstallCert", "After Parse certificate", "", false);

                                // Certificate CONTAINS public key of the certificate owner.
                                // It will be needed when we will be importing cert on device. Devices do not create public key from private
                                // key. They use existing public key which is imported from user certificate
                                Log.Add("InstallCert", "Before Get public key from certificate", "", false);
                                // The certificate's public key is what locates the private key on
                                // the token. Keys that are neither RSA nor EC throw
                                // NotSupportedException and give 500.
                                AsymmetricKeyParameter publicKeyFromCert = _cert.GetPublicKey();
                                if (!((publicKeyFromCert is RsaKeyParameters) || (publicKeyFromCert is ECKeyParameters)))
                                    throw new NotSupportedException("Currently only RSA and EC keys are supported");
                                Log.Add("InstallCert", "After Get public key from certificate", "", false);

                                // Find matching private key for certificate based on public key
                                Log.Add("InstallCert", "Before Find corresponding private key", "", false);
                                List<ObjectAttribute> matchingPrivateKeyAttributes = new List<ObjectAttribute>();
                                matchingPrivateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));

                                // The RSA match uses the modulus and public exponent as unsigned
                                // big-endian bytes without a leading zero byte. An exponent of
                                // 65537 becomes 01 00 01, the same bytes GenerateKeyPair set.
                                if (publicKeyFromCert is RsaKeyParameters)
                                {
                                    var rsaPublicKeyParams = (RsaKeyParameters)publicKeyFromCert;
                                    matchingPrivateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_MODULUS, rsaPublicKeyParams.Modulus.ToByteArrayUnsigned()));
                                    matchingPrivateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_PUBLIC_EXPONENT, rsaPublicKeyParams.Exponent.ToByteArrayUnsigned()));
                                    matchingPrivateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
                                }
                                else if (publicKeyFromCert is ECKeyParameters)
                                {
                                    // The EC match uses the curve as the DER encoding of the
                                    // certificate's named-curve OID. The point is a DER OCTET
                                    // STRING around the encoded point, the form CKA_EC_POINT
                                    // holds.
                                    var ecPublicKeyParams = (ECPublicKeyParameters)publicKeyFromCert;
                                    matchingPrivateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_EC_PARAMS, ecPublicKeyParams.PublicKeyParamSet.GetEncoded()));
                                    matchingPrivateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_EC_POINT, new X9ECPoint(ecPublicKeyParams.Q).GetDerEncoded()));
                                    matchingPrivateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_KEY_TYPE, CKK.CKK_EC));
                                }

                                List<ObjectHandle> matchingPrivateKeyObjects = session.FindAllObjects(matchingPrivateKeyAttributes);
                                // Zero matches and more than one match both return 5, so the
                                // certificate is linked only to a single, unambiguous key.
                                if (matchingPrivateKeyObjects.Count != 1)
                                {
                                    Log.AddError("InstallCert", "Corresponding private key not found", "");
                                    ErrorCode = 5;
                                    return ErrorCode;
                                }

                                ObjectHandle matchingPrivateKeyHandle = matchingPrivateKeyObjects[0];
                                Log.Add("InstallCert", "After Find corresponding private key", "", false);


                                Log.Add("InstallCert", "Before Read CKA_LABEL and CKA_ID attributes of private key", "", false);
                                // Read some attributes of matching private key
                                // We will use these attributes for creating attributes on newly created certificate object
                                List<CKA> privateKeyAttributes = new List<CKA>();
                                privateKeyAttributes.Add(CKA.CKA_LABEL);
                                privateKeyAttributes.Add(CKA.CKA_ID);

                                // privateKeyValues[1] is CKA_ID. The label at index 0 is read, but
                                // the certificate gets a fresh timestamp label instead.
                                List<ObjectAttribute> privateKeyValues = session.GetAttributeValue(matchingPrivateKeyHandle, privateKeyAttributes);
                                Log.Add("InstallCert", "After Read CKA_LABEL and CKA_ID attributes of private key", "", false);

                                Log.Add("InstallCert", "Before Define attributes of new certificate object", "", false);
                                // Prepare attributes for certificate object
                                List<ObjectAttribute> certificateAttributes = new List<ObjectAttribute>();
                                // The new object is a certificate stored on the token (CKA_TOKEN)
                                // that can be read without login (CKA_PRIVATE false).
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_PRIVATE, false));
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_MODIFIABLE, true));
                                // The label is 14 digits of local time, year to second, in the
                                // same format GenerateKeyPair uses for key labels.
                                string dateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_LABEL, dateTime));
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_SUBJECT, _cert.SubjectDN.GetDerEncoded()));
                                // Copying the private key's CKA_ID pairs the certificate with its
                                // key. This id is the 20 random bytes GenerateKeyPair gave both
                                // keys.
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_ID, privateKeyValues[1].GetValueAsByteArray()));
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_ISSUER, _cert.IssuerDN.GetDerEncoded()));
                                // CKA_SERIAL_NUMBER holds the full DER INTEGER, tag and length
                                // included, not the bare serial bytes.
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_SERIAL_NUMBER, new DerInteger(_cert.SerialNumber).GetDerEncoded()));
                                certificateAttributes.Add(new ObjectAttribute(CKA.CKA_VALUE, _cert.GetEncoded()));
                                Log.Add("InstallCert", "After Define attributes of new certificate object", "", false);

                                // Create certificate object
                                Log.Add("InstallCert", "Before Create certificate object", "", false);
                                ObjectHandle certificateObjectHandle = session.CreateObject(certificateAttributes);
                                Log.Add("InstallCert", "After Create certificate object", "", false);
                                // A null handle is turned into an exception so that it takes the
                                // same 500 path.
                                if (certificateObjectHandle == null)
                                    throw new Exception("Could not import certificate");
                            }
                            catch (Exception ex)
                            {
                                Log.AddError("InstallCert", "ImportCertificate Exception: " + ex.Message + " " + ex.StackTrace, "");
                                ErrorCode = 500;
                                return ErrorCode;
                            }
                            Log.Add("InstallCert", "After ImportCertificate", "", false);

                            // Logout runs only on the success path, after the certificate object
                            // exists.
                            session.Logout();
                            Log.Add("InstallCert", "Session logout", "", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception containing C_CloseSession falls through with ErrorCode
                        // still 0, which the caller reads as success.
                        if (!ex.Message.Contains("C_CloseSession"))
                        {
                            Log.AddError("InstallCert", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                            ErrorCode = 500;
                            return ErrorCode;
                        }
                    }
                }

                Log.Add("InstallCert", "After install cert", "", false);

                return ErrorCode;
            }
            catch (Exception ex)
            {
                // Covers the library load, errors rethrown by the slot scan and the second
                // GetTokenInfo, and prints the message to the console as well as logging it.
                Log.AddError("Exception", "Exception accured in InstallCert function (BouncyCastle)", ex.Message + " " + ex.StackTrace);
                Console.WriteLine();
                Console.WriteLine("Exception (InstallCert BouncyCastle): " + ex.Message);
                Console.WriteLine();
                ErrorCode = 500;
                return ErrorCode;
            }
        }

        /// <summary>
        /// Maps a BouncyCastle signature algorithm name, case-insensitively, to the PKCS#11
        /// combined hash-and-sign mechanism and returns it as an int. Most RSA digests accept both
        /// the WITHRSA and WITHRSAENCRYPTION spellings, RIPEMD160 only the shorter one. For example
        /// "sha256WithRSA" upper-cases to "SHA256WITHRSA" and gives CKM_SHA256_RSA_PKCS.
        /// </summary>
        private static int ConvertBCSignAlg2PKCS11(string BCSignAlg)
        {
            CKM pkcs11Alg = new CKM();
            // A null name throws here, and inside CreateRequest that ends in an empty result.
            switch (BCSignAlg.ToUpper())
            {
                case "MD2WITHRSAENCRYPTION":
                case "MD2WITHRSA":
                    pkcs11Alg = CKM.CKM_MD2_RSA_PKCS;
                    break;
                case "MD5WITHRSAENCRYPTION":
                case "MD5WITHRSA":
                    pkcs11Alg = CKM.CKM_MD5_RSA_PKCS;
                    break;
                case "SHA1WITHRSAENCRYPTION":
                case "SHA1WITHRSA":
                    pkcs11Alg = CKM.CKM_SHA1_RSA_PKCS;
                    break;
                case "SHA224WITHRSAENCRYPTION":
                case "SHA224WITHRSA":
                    pkcs11Alg = CKM.CKM_SHA224_RSA_PKCS;
                    break;
                case "SHA256WITHRSAENCRYPTION":
                case "SHA256WITHRSA":
                    pkcs11Alg = CKM.CKM_SHA256_RSA_PKCS;
                    break;
                case "SHA384WITHRSAENCRYPTION":
                case "SHA384WITHRSA":
                    pkcs11Alg = CKM.CKM_SHA384_RSA_PKCS;
                    break;
                case "SHA512WITHRSAENCRYPTION":
                case "SHA512WITHRSA":
                    pkcs11Alg = CKM.CKM_SHA512_RSA_PKCS;
                    break;
                case "RIPEMD160WITHRSA":
                    pkcs11Alg = CKM.CKM_RIPEMD160_RSA_PKCS;
                    break;
                case "RIPEMD128WITHRSAENCRYPTION":
                case "RIPEMD128WITHRSA":
                    pkcs11Alg = CKM.CKM_RIPEMD128_RSA_PKCS;
                    break;
                case "SHA1WITHECDSA":
                case "ECDSAWITHSHA1":
                    pkcs11Alg = CKM.CKM_ECDSA_SHA1;
                    break;
                case "SHA224WITHECDSA":
                    pkcs11Alg = CKM.CKM_ECDSA_SHA224;
                    break;
                case "SHA256WITHECDSA":
                    pkcs11Alg = CKM.CKM_ECDSA_SHA256;
                    break;
                case "SHA384WITHECDSA":
                    pkcs11Alg = CKM.CKM_ECDSA_SHA384;
                    break;
                case "SHA512WITHECDSA":
                    pkcs11Alg = CKM.CKM_ECDSA_SHA512;
                    break;
                // A name not listed keeps the CKM default made by new CKM(), which is numerically
                // 0.
                default:
                    break;
            }
            return (int)pkcs11Alg;
        }

        /// <summary>
        /// Returns a new, empty DER SET on every call.
        /// </summary>
        private static DerSet BuildPKCS10Attributes()
        {
            DerSet attrSet = new DerSet();

            return attrSet;
        }

        /// <summary>
        /// Logs in on the first recognized token and, unless an end-entity certificate is already
        /// stored, generates a persistent RSA or EC key pair labelled KeyLabel, then reads the
        /// public key back by that label. For RSA it returns "exponent/modulus" in decimal, such as
        /// "65537/&lt;modulus digits&gt;". For EC it returns the stored curve parameters as
        /// hyphenated hex such as "06-08-…". A refusal before generation returns "". A caught
        /// exception after the session opened returns "/" for RSA and "" for EC.
        /// </summary>
        private static string GenerateKeyPair(CryptoServiceProvider CSP, string KeyLabel, KeyType keyType, int KeyLength, string EcParams, out string userPin, string PIN, out int slotInd)
        {
            // The out values are set first, so every return, the early ones included, leaves them
            // defined. userPin may hold a PIN even when the result is "/".
            slotInd = 0;
            string modulus = "";
            string exponent = "";
            string keyPair = "";
            userPin = "";

            string provider = CSP.Name;
            string dllPath = CSP.Dll;

            // Unlike in the public methods, each refusal here always shows a message box.
            if (dllPath == "")
            {
                Log.AddError("GenerateKeyPair", "Dll not found", "");
                Program.SetForegroundWindow(Program.GetConsoleWindow());
                System.Windows.Forms.MessageBox.Show("Dll tapılmadı. (Dll not found)");
                return "";
            }

            using (Pkcs11 pkcs11 = new Pkcs11(dllPath, AppType.SingleThreaded))
            {
                Slot slot = null;

                List<Slot> slotList = pkcs11.GetSlotList(SlotsType.WithTokenPresent);
                if (slotList == null || slotList.Count == 0)
                {
                    Log.AddError("GenerateKeyPair", "Token not found", "");
                    Program.SetForegroundWindow(Program.GetConsoleWindow());
                    System.Windows.Forms.MessageBox.Show("Token tapılmadı. (Token not found)");
                    return "";
                }

                slot = null;
                // slotInd records the chosen slot's index in the present-token list, and
                // CreateRequest passes it on to the request builder.
                for (int i = 0; i < slotList.Count; i++)
                {
                    try
                    {
                        //Token serial no
                        slotList[i].GetTokenInfo();
                        //Find slot
                        slot = slotList[i];
                        slotInd = i;
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (!ex.Message.Contains("CKR_TOKEN_NOT_RECOGNIZED"))
                            throw;
                    }
                }

                if (slot == null)
                {
                    Log.AddError("GenerateKeyPair", "Token (selected type) not found", "");
                    Program.SetForegroundWindow(Program.GetConsoleWindow());
                    System.Windows.Forms.MessageBox.Show("Seçilmiş tip token tapılmadı. (Token not found)");
                    return "";
                }


                // Lies outside the try below, so an exception here escapes GenerateKeyPair and is
                // caught by CreateRequest.
                slot.GetTokenInfo();

                try
                {
                    // Open RW session
                    Log.Add("CreateCSR", "GenerateKeyPair. OpenSession", "", false);

                    using (Session session = slot.OpenSession(SessionType.ReadWrite))
                    {
                        // Handles the PIN as elsewhere: already-logged-in counts as success, and
                        // any other login error leads to the dialog.
                        if (PIN != "")
                        {
                            try
                            {
                                session.Login(CKU.CKU_USER, PIN);
                                userPin = PIN;
                            }
                            catch (Pkcs11Exception ex)
                            {
                                if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                                {
                                    userPin = PIN;
                                }
                            }
                        }

                        if (userPin == "")
                        {
                            //User PIN
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            InteropPinForm pinForm = new InteropPinForm(session, provider, slot.GetTokenInfo().Label);
                            Program.SetForegroundWindow(Program.GetConsoleWindow());
                            pinForm.ShowDialog();
                            if (pinForm.DialogResult == DialogResult.OK)
                            {
                                userPin = pinForm.Pin;
                            }
                            else
                            {
                                userPin = "";
                                // A cancelled dialog returns "" with userPin empty, which
                                // CreateRequest treats as having no key.
                                return "";
                            }
                        }

                        Log.Add("CreateCSR", "GenerateKeyPair. PIN entered", "", false);

                        // Check if any certificate exists on token. If exists then thre is no nedd to create new certificate
                        List<ObjectAttribute> attributes = new List<ObjectAttribute>();
                        attributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                        attributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));
                        List<ObjectHandle> foundObjects = session.FindAllObjects(attributes);
                        // Applies the same rule as GetTokenInfo: generation stops only when a
                        // stored certificate's value lacks the root CA name. A token holding just
                        // that root certificate is still used.
                        if (foundObjects.Count > 0)
                        {
                            string ErrMsg = "Bu tokendə artıq bir sertifikat var. Hər bir tokendə yalnız bir sertifikat ola bilər. (Only one certificate per token is allowed)";
                            bool cont = false;
                            for (int i = 0; i < foundObjects.Count; i++)
                            {
                                List<CKA> certAttributes = new List<CKA>();
                                certAttributes.Add(CKA.CKA_LABEL);
                                certAttributes.Add(CKA.CKA_CERTIFICATE_TYPE);
                                certAttributes.Add(CKA.CKA_CLASS);
                                certAttributes.Add(CKA.CKA_VALUE);

                                List<ObjectAttribute> certificateResults = session.GetAttributeValue(foundObjects[i], certAttributes);
                                string labelHex = BitConverter.ToString(certificateResults[0].GetValueAsByteArray());
                                string certTypeHex = BitConverter.ToString(certificateResults[1].GetValueAsByteArray());
                                string classHex = BitConverter.ToString(certificateResults[2].GetValueAsByteArray());
                                if (certificateResults[3].GetValueAsString().Contains("AZ Root Authority (RCA)"))
                                {
                                    cont = false;
                                }
                                else
                                {
                                    cont = true;
                                    break;
                                }
                            }
                            if (cont)
                            {

                                Log.AddError("GenerateKeyPair", "Only one certificate per token is allowed", "");
                                Program.SetForegroundWindow(Program.GetConsoleWindow());
                                System.Windows.Forms.MessageBox.Show(ErrMsg);
                                return "";
                            }
                        }

                        Log.Add("CreateCSR", "GenerateKeyPair. Prepare attribute template of new key pair", "", false);

                        // Generate key pair
                        byte[] id = session.GenerateRandom(20);
                        // The random id made just above is set as CKA_ID on both templates, which
                        // marks the two keys as a pair. InstallCert later copies the private key's
                        // id onto the certificate.
                        List<ObjectAttribute> publicKeyAttributes = new List<ObjectAttribute>();
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_PRIVATE, false));
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_LABEL, KeyLabel));
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_ID, id));
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_ENCRYPT, true));
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_VERIFY, true));
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_VERIFY_RECOVER, true));
                        publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_WRAP, true));
                        if (keyType == KeyType.RSA)
                        {
                            // Sets the modulus size from KeyLength, for example 2048.
                            // Convert.ToUInt32 throws for a negative length, and the catch below
                            // handles that.
                            publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_MODULUS_BITS, Convert.ToUInt32(KeyLength)));
                            publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 })); // 65537 (standard)
                        }
                        else
                        {
                            // For EC, EcParams must be a dotted OID string naming the curve, and
                            // it is stored DER-encoded. Text that is not a valid OID throws in
                            // DerObjectIdentifier and is caught below.
                            publicKeyAttributes.Add(new ObjectAttribute(CKA.CKA_EC_PARAMS, new DerObjectIdentifier(EcParams).GetEncoded()));
                        }

                        List<ObjectAttribute> privateKeyAttributes = new List<ObjectAttribute>();
                        // The private key is stored on the token, needs login (CKA_PRIVATE) and
                        // cannot be read out in plain form (CKA_SENSITIVE). The public key above
                        // stays readable without login.
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_PRIVATE, true));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_LABEL, KeyLabel));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_ID, id));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_SENSITIVE, true));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_DECRYPT, true));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_SIGN, true));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_SIGN_RECOVER, true));
                        privateKeyAttributes.Add(new ObjectAttribute(CKA.CKA_UNWRAP, true));

                        // Every keyType other than RSA is generated as EC.
                        Mechanism mechanism = null;
                        if (keyType == KeyType.RSA)
                        {
                            mechanism = new Mechanism(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);
                        }
                        else
                        {
                            mechanism = new Mechanism(CKM.CKM_EC_KEY_PAIR_GEN);
                        }

                        Log.Add("CreateCSR", "GenerateKeyPair. Before session.GenerateKeyPair", "", false);
                        ObjectHandle publicKeyHandle = null;
                        ObjectHandle privateKeyHandle = null;
                        // The handles returned here are replaced by the label search below.
                        session.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes, out publicKeyHandle, out privateKeyHandle);
                        Log.Add("CreateCSR", "GenerateKeyPair. After session.GenerateKeyPair", "", false);


                        Log.Add("CreateCSR", "GenerateKeyPair. Before find public key", "", false);
                        //generated key must find here
                        List<ObjectAttribute> publicKeySearchAttributes = new List<ObjectAttribute>();
                        // Looks up the public key by class, label and token flag. Index [0] below
                        // throws when nothing matches, and the catch turns that into "/" or "".
                        // When several keys share the label, the first one found is read.
                        publicKeySearchAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY));
                        publicKeySearchAttributes.Add(new ObjectAttribute(CKA.CKA_LABEL, KeyLabel));
                        publicKeySearchAttributes.Add(new ObjectAttribute(CKA.CKA_TOKEN, true));
                        List<ObjectHandle> foundPublicKeys = session.FindAllObjects(publicKeySearchAttributes);
                        Log.Add("CreateCSR", "GenerateKeyPair. After find public key (foundObjects.Count: " + foundPublicKeys.Count + ")", "",false);

                        publicKeyHandle = foundPublicKeys[0];

                        List<CKA> keyAttributes = new List<CKA>();
                        keyAttributes.Add(CKA.CKA_LABEL);
                        // keyResults follows the order of keyAttributes: 0 is the label, then for
                        // RSA 1 is the exponent and 2 the modulus, and for EC 1 is the curve
                        // parameters.
                        if (keyType == KeyType.RSA)
                        {
                            keyAttributes.Add(CKA.CKA_PUBLIC_EXPONENT);
                            keyAttributes.Add(CKA.CKA_MODULUS);
                        }
                        else
                        {
                            keyAttributes.Add(CKA.CKA_EC_PARAMS);
                        }

                        List<ObjectAttribute> keyResults = session.GetAttributeValue(publicKeyHandle, keyAttributes);

                        if (keyType == KeyType.RSA)
                        {
                            byte[] expBytes = keyResults[1].GetValueAsByteArray();
                            byte[] modBytes = keyResults[2].GetValueAsByteArray();

                            // Sign 1 reads the bytes as an unsigned big-endian number, so a
                            // leading byte of 0x80 or more cannot make it negative. For example 01
                            // 00 01 gives 65537.
                            BigInteger exp = new BigInteger(1, expBytes);
                            BigInteger mod = new BigInteger(1, modBytes);
                            RsaKeyParameters rsakeyparams = new RsaKeyParameters(false, mod, exp);


                            // BigInteger.ToString() writes both numbers in decimal, and they are
                            // joined with "/" at the end of the method.
                            exponent = rsakeyparams.Exponent.ToString();
                            modulus = rsakeyparams.Modulus.ToString();
                        }
                        else
                        {
                            // For EC the returned text is the curve parameters, not the public
                            // point, so two EC keys on the same curve give the same result.
                            byte[] ecBytes = keyResults[1].GetValueAsByteArray();
                            keyPair = BitConverter.ToString(ecBytes);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions other than C_CloseSession show a box. In every case control goes
                    // on to the return below, which gives "/" for RSA and "" for EC when nothing
                    // was read.
                    if (!ex.Message.Contains("C_CloseSession"))
                    {
                        Log.AddError("GenerateKeyPair", "Exception: " + ex.Message + " " + ex.StackTrace, "");
                        Program.SetForegroundWindow(Program.GetConsoleWindow());
                        System.Windows.Forms.MessageBox.Show("Sorğu yaradılmasında səhv oldu: " + ex.Message);
                    }
                }
            }
            // Reached after success and after a caught exception alike. The result text is all
            // that tells the two apart.
            if (keyType == KeyType.RSA)
            {
                return exponent + "/" + modulus;
            }
            else
            {
                return keyPair;
            }


        }


        /// <summary>
        /// Maps three exact provider name strings to bare library file names without a directory.
        /// Any other name, including the same name with a different version text, gives "".
        /// </summary>
        private static string GetDllPathByProvider(string provider)
        {
            string dllPath = "";
            // Comparisons are exact and case-sensitive.
            if (provider == "Advanced Card Systems CSP v4.0")
            {
                dllPath = "acospkcs11.dll";
            }
            else if (provider == "eToken Base Cryptographic Provider")
            {
                dllPath = "eTPKCS11.dll";
            }
            else if (provider == "Gemalto Classic Card CSP")
            {
                dllPath = "gclib.dll";
            }

            return dllPath;
        }

    }
}
