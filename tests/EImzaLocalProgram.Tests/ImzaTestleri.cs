/*
 * Tests Pkcs11Imzalayici directly, and the built program over HTTP, against a software token.
 * Signing runs on a worker task while the test thread polls Application.OpenForms and drives the
 * PIN dialog and notices with BeginInvoke, so the dialog threads are never blocked by the test.
 * Bitir waits a bounded time for the result. ProgramaGonder starts the program as a child process,
 * waits for its startup line, posts the bodies and kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using Xunit;

namespace EImzaLocalProgram.Tests
{
    /// <summary>
    /// Runs on the card made by stubs/kart-olustur.sh (PIN 1234, TCKN 12345678901) and answers the
    /// dialogs as a user would, on their own threads.
    /// </summary>
    public class ImzaTestleri
    {
        /// <summary>
        /// Both the signer and KartSertifikasi load this module.
        /// </summary>
        private const string Modul = "/usr/lib/softhsm/libsofthsm2.so";
        private const string Tckn = "12345678901";

        [Fact]
        public void DogruPinleImzaKartinSertifikasiylaDogrulanir()
        {
            // Signing starts before PinGir, because Imzala blocks until the PIN dialog is
            // answered.
            Task<ImzaSonucModel> imza = ImzalaBaslat(Tckn);
            PinGir("1234");

            ImzaSonucModel sonuc = Bitir(imza);
            // The certificate is read separately so the reported serial and the signature can be
            // checked against the card itself.
            X509Certificate2 sertifika = KartSertifikasi();
            Assert.True(sonuc.success);
            Assert.Null(sonuc.errorMessage);
            Assert.Equal(sertifika.SerialNumber, sonuc.certSerial);
            Assert.Equal("Deneme Kisi", sonuc.signerName);
            Assert.Equal("1.0.0.0", sonuc.appVersion);
            RSA anahtar = sertifika.GetRSAPublicKey();
            // The verification mirrors CKM_SHA256_RSA_PKCS: SHA-256 over the UTF-8 bytes of
            // "merhaba" with PKCS#1 v1.5 padding.
            Assert.True(anahtar.VerifyData(Encoding.UTF8.GetBytes("merhaba"), Convert.FromBase64String(sonuc.signatureBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ProgramYanlisKartiVeBozukIstegiReddederVeHizmeteDevamEder()
        {
            // The first body carries a TCKN other than the card's, and the second is not JSON.
            // Both go to the same process, so the second answer shows that the loop survived the
            // first error.
            ImzaSonucModel[] sonuclar = ProgramaGonder(null, JsonConvert.SerializeObject(new ImzaIstekModel { challenge = "merhaba", expectedTckn = "10000000146" }), "istek degil");
            Assert.False(sonuclar[0].success);
            Assert.Contains("TCKN", sonuclar[0].errorMessage);
            Assert.Null(sonuclar[0].signatureBase64);
            Assert.False(sonuclar[1].success);
            Assert.NotNull(sonuclar[1].errorMessage);
        }

        [Fact]
        public void KartYoksaProgramHataDoner()
        {
            // The Guid gives a fresh, empty token directory, so no slot holds an initialized
            // token.
            string klasor = Path.Combine(Path.GetTempPath(), "eimza-kartsiz-" + Guid.NewGuid());
            Directory.CreateDirectory(klasor);
            File.WriteAllText(klasor + "/softhsm2.conf", "directories.tokendir = " + klasor + "\n");
            ImzaSonucModel sonuc = ProgramaGonder(klasor + "/softhsm2.conf", JsonConvert.SerializeObject(new ImzaIstekModel { challenge = "merhaba", expectedTckn = Tckn }))[0];
            Assert.False(sonuc.success);
            Assert.Equal("Kart bulunamadi.", sonuc.errorMessage);
        }

        [Fact]
        public void PinPenceresiMaskelerBosPiniUyarirVeIptalEdilir()
        {
            Task<ImzaSonucModel> imza = ImzalaBaslat(Tckn);
            Form form = FormBekle(f => f is Pkcs11PinForm);
            TextBox pin = form.Controls.OfType<TextBox>().Single();
            Assert.Equal('*', pin.PasswordChar);
            // Invoke runs the change synchronously on the dialog's thread, so the next assertion
            // sees the updated PasswordChar.
            form.Invoke((Action)(() => form.Controls.OfType<CheckBox>().Single().Checked = true));
            Assert.Equal('\0', pin.PasswordChar);

            // A whitespace-only PIN is expected to raise a warning titled "E-imza PIN" while the
            // dialog stays open.
            PinGir("   ");
            Form uyari = FormBekle(f => f.Text == "E-imza PIN");
            uyari.BeginInvoke((Action)uyari.Close);
            // The pause gives a wrongly returned result time to appear before the test checks that
            // the request is still pending.
            Thread.Sleep(500);
            Assert.False(imza.IsCompleted);
            Assert.True(form.Visible);

            // Clicking Iptal makes the dialog return an empty PIN, which Imzala turns into the
            // cancel error.
            form.BeginInvoke((Action)(() => Dugme(form, "Iptal").PerformClick()));
            ImzaSonucModel sonuc = Bitir(imza);
            Assert.False(sonuc.success);
            Assert.Equal("PIN girisi iptal edildi.", sonuc.errorMessage);
        }

        [Fact]
        public void YanlisPindenSonraPencereIkinciDenemeIcinAcilir()
        {
            Task<ImzaSonucModel> imza = ImzalaBaslat(Tckn);
            PinGir("0000");
            // After a wrong PIN, Imzala shows a notice and asks again only once that notice is
            // closed.
            BildirimiKapat();

            Form form = FormBekle(f => f is Pkcs11PinForm);
            // The second dialog is expected to show attempt 2 of DenemeSiniri.
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Deneme: 2/3");
            PinGir("1234");
            Assert.True(Bitir(imza).success);
        }

        [Fact]
        public void UcuncuYanlisPindeIstekBiter()
        {
            Task<ImzaSonucModel> imza = ImzalaBaslat(Tckn);
            // Each of the three wrong PINs raises a notice, including the last one, so all three
            // are closed.
            for (int i = 0; i < 3; i++)
            {
                PinGir("0000");
                BildirimiKapat();
            }

            ImzaSonucModel sonuc = Bitir(imza);
            Assert.False(sonuc.success);
            Assert.Null(sonuc.signatureBase64);
        }

        private static Task<ImzaSonucModel> ImzalaBaslat(string tckn)
        {
            // Imzala reads only challenge and expectedTckn from the request.
            ImzaIstekModel istek = new ImzaIstekModel { challenge = "merhaba", requestId = "1", expectedTckn = tckn, authToken = "t" };
            return Task.Run(() => new Pkcs11Imzalayici(Modul).Imzala(istek));
        }

        private static ImzaSonucModel Bitir(Task<ImzaSonucModel> imza)
        {
            // Wait returns false on timeout and fails the test with a message. If Imzala threw,
            // Result rethrows the exception wrapped in an AggregateException.
            Assert.True(imza.Wait(TimeSpan.FromSeconds(30)), "Istek bitmedi.");
            return imza.Result;
        }

        /// <summary>
        /// Waits for the next PIN dialog, types the PIN and clicks Devam.
        /// </summary>
        private static void PinGir(string pinDegeri)
        {
            Form form = FormBekle(f => f is Pkcs11PinForm);
            // BeginInvoke queues the typing and the click on the dialog's own thread, since its
            // controls may only be touched there. It returns without waiting for the dialog to
            // close.
            form.BeginInvoke((Action)(() => { form.Controls.OfType<TextBox>().Single().Text = pinDegeri; Dugme(form, "Devam").PerformClick(); }));
        }

        private static void BildirimiKapat()
        {
            // Any visible form other than the PIN dialog is taken as the notice, so only one such
            // form should be open.
            Form bildirim = FormBekle(f => !(f is Pkcs11PinForm));
            bildirim.BeginInvoke((Action)bildirim.Close);
        }

        private static Button Dugme(Form form, string yazi)
        {
            return form.Controls.OfType<Button>().Single(b => b.Text == yazi);
        }

        private static Form FormBekle(Func<Form, bool> uygun)
        {
            // 300 polls at 100 ms give about 30 seconds before the TimeoutException.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    // Enumerating OpenForms while a dialog thread adds or removes a form can
                    // throw. Visible and IsDisposed skip forms that are closing.
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !f.IsDisposed && uygun(f));
                    if (form != null)
                    {
                        return form;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The list changed while it was read; read it again.
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("Pencere acilmadi.");
        }

        private static X509Certificate2 KartSertifikasi()
        {
            Pkcs11InteropFactories fabrikalar = new Pkcs11InteropFactories();
            // This takes the first slot with a token present, without the initialized-token filter
            // that Imzalayici applies.
            using (IPkcs11Library kutuphane = fabrikalar.Pkcs11LibraryFactory.LoadPkcs11Library(fabrikalar, Modul, AppType.MultiThreaded))
            using (ISession oturum = kutuphane.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadOnly))
            {
                IObjectHandle nesne = oturum.FindAllObjects(new List<IObjectAttribute> { fabrikalar.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) })[0];
                return new X509Certificate2(oturum.GetAttributeValue(nesne, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray());
            }
        }

        /// <summary>
        /// Starts the built program under Mono, posts each body to it in turn and stops it.
        /// </summary>
        private static ImzaSonucModel[] ProgramaGonder(string softhsmAyari, params string[] govdeler)
        {
            // The program runs from the test output directory, where EImzaLocalProgram.exe is
            // expected.
            ProcessStartInfo bilgi = new ProcessStartInfo("mono", "EImzaLocalProgram.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            if (softhsmAyari != null)
            {
                // Without a path, the child inherits the test process's environment and so sees
                // the default token.
                bilgi.EnvironmentVariables["SOFTHSM2_CONF"] = softhsmAyari;
            }

            Process program = Process.Start(bilgi);
            try
            {
                // The startup line is printed after Start, so reading it means the listener
                // already accepts requests.
                Assert.StartsWith("EImzaLocalProgram dinliyor", program.StandardOutput.ReadLine());
                using (WebClient istemci = new WebClient())
                {
                    // Port 8095 here must equal the program's Port setting for the requests to
                    // reach it. The bodies are sent one after another on the same client.
                    return govdeler.Select(g => JsonConvert.DeserializeObject<ImzaSonucModel>(istemci.UploadString("http://localhost:8095/", g))).ToArray();
                }
            }
            finally
            {
                // Kill runs in finally so the listener does not stay bound to the port after a
                // failed assertion.
                program.Kill();
            }
        }
    }
}
