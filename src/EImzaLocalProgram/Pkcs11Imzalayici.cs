/*
 * Signs a request's challenge with the first initialized token after checking the card holder's
 * TCKN and logging in with a PIN from the user. Imzala loads the module, reads the first
 * certificate object, compares its subject serial number with the expected TCKN, and asks for the
 * PIN up to DenemeSiniri times through Pkcs11PinPenceresi. The certificate's CKA_ID then selects
 * the private key, which signs the challenge. The handled failures return an error result built by
 * Hata. A PKCS#11 error other than a wrong PIN, and any other exception, propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImzaLocalProgram
{
    /// <summary>
    /// Signs a request's challenge with the card through the PKCS#11 module: checks the card
    /// holder's TCKN, asks for the PIN and signs with the key that belongs to the card's certificate.
    /// </summary>
    internal sealed class Pkcs11Imzalayici
    {
        /// <summary>
        /// This value is passed to the PIN dialog and used in the messages. After a first wrong PIN
        /// the user sees "Kalan deneme: 2", and a third wrong PIN ends the request.
        /// </summary>
        private const int DenemeSiniri = 3;

        private readonly string _modulYolu;
        /// <summary>
        /// One set of factories serves the library load, the search templates and the signing
        /// mechanism.
        /// </summary>
        private readonly Pkcs11InteropFactories _fabrikalar = new Pkcs11InteropFactories();

        public Pkcs11Imzalayici(string modulYolu)
        {
            _modulYolu = modulYolu;
        }

        public ImzaSonucModel Imzala(ImzaIstekModel istek)
        {
            // The module is loaded for each request, so a card inserted or changed meanwhile is seen.
            using (IPkcs11Library kutuphane = _fabrikalar.Pkcs11LibraryFactory.LoadPkcs11Library(_fabrikalar, _modulYolu, AppType.MultiThreaded))
            {
                // GetTokenInfo is queried per slot, and only a slot whose token is initialized is
                // taken. With no such token the request fails before any dialog opens.
                ISlot slot = kutuphane.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.GetTokenInfo().TokenFlags.TokenInitialized);
                if (slot == null)
                {
                    return Hata("Kart bulunamadi.");
                }

                using (ISession oturum = slot.OpenSession(SessionType.ReadOnly))
                {
                    // The certificate is a public object, so it is read before any PIN is asked.
                    IObjectHandle sertifikaNesnesi = NesneBul(oturum, CKO.CKO_CERTIFICATE, null);
                    if (sertifikaNesnesi == null)
                    {
                        return Hata("Kartta sertifika bulunamadi.");
                    }

                    // The attribute values come back in the requested order, so [0] is the DER
                    // certificate and [1] its CKA_ID. The CKA_ID is kept for matching the private
                    // key after login.
                    List<IObjectAttribute> degerler = oturum.GetAttributeValue(sertifikaNesnesi, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                    X509Certificate2 sertifika = new X509Certificate2(degerler[0].GetValueAsByteArray());
                    // The card holder's TCKN is the subject's serialNumber.
                    string tckn = Regex.Match(sertifika.Subject, @"SERIALNUMBER=(\d+)").Groups[1].Value;
                    if (tckn != istek.expectedTckn)
                    {
                        return Hata("Karttaki TCKN beklenen TCKN ile uyusmuyor.");
                    }

                    // The loop has no end condition. It leaves by break on a successful login, or
                    // by return on cancel or on the last wrong PIN.
                    for (int deneme = 1; ; deneme++)
                    {
                        string pin = Pkcs11PinPenceresi.PinIste(deneme, DenemeSiniri);
                        // An empty string from the dialog means the user cancelled.
                        if (pin == "")
                        {
                            return Hata("PIN girisi iptal edildi.");
                        }

                        try
                        {
                            oturum.Login(CKU.CKU_USER, pin);
                            break;
                        }
                        catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_INCORRECT)
                        {
                            // The remaining count is DenemeSiniri minus the attempt number, so the
                            // third failure shows 0 before returning.
                            Pkcs11PinPenceresi.MesajGoster("PIN hatali. Kalan deneme: " + (DenemeSiniri - deneme), "E-imza PIN");
                            if (deneme == DenemeSiniri)
                            {
                                return Hata("PIN " + DenemeSiniri + " kez hatali girildi.");
                            }
                        }
                    }

                    // This search runs after login, because private key objects are only visible
                    // in a logged-in session. Matching by the certificate's CKA_ID picks the key
                    // of that certificate rather than the first key found.
                    IObjectHandle anahtar = NesneBul(oturum, CKO.CKO_PRIVATE_KEY, degerler[1].GetValueAsByteArray());
                    if (anahtar == null)
                    {
                        return Hata("Kartta sertifikaya ait imza anahtari bulunamadi.");
                    }

                    // CKM_SHA256_RSA_PKCS hashes the UTF-8 bytes of the challenge with SHA-256
                    // inside the token and pads with PKCS#1 v1.5. For example, "merhaba" is signed
                    // as its 7 UTF-8 bytes.
                    byte[] imza = oturum.Sign(_fabrikalar.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), anahtar, Encoding.UTF8.GetBytes(istek.challenge));
                    return new ImzaSonucModel
                    {
                        success = true,
                        signatureBase64 = Convert.ToBase64String(imza),
                        certSerial = sertifika.SerialNumber,
                        signerName = sertifika.GetNameInfo(X509NameType.SimpleName, false),
                        appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                    };
                }
            }
        }

        /// <summary>
        /// First object of the given class; with an id, only one whose CKA_ID matches it.
        /// </summary>
        private IObjectHandle NesneBul(ISession oturum, CKO sinif, byte[] id)
        {
            List<IObjectAttribute> sablon = new List<IObjectAttribute> { _fabrikalar.ObjectAttributeFactory.Create(CKA.CKA_CLASS, sinif) };
            if (id != null)
            {
                sablon.Add(_fabrikalar.ObjectAttributeFactory.Create(CKA.CKA_ID, id));
            }

            // FirstOrDefault gives null when nothing matches, which the callers turn into an error
            // result.
            return oturum.FindAllObjects(sablon).FirstOrDefault();
        }

        private static ImzaSonucModel Hata(string mesaj)
        {
            // The signature, certificate and version fields stay null in a failure result.
            return new ImzaSonucModel { success = false, errorMessage = mesaj };
        }
    }
}
