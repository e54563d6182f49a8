/*
 * Runs an HTTP loop on localhost that reads a JSON ImzaIstekModel from each request body, hands it
 * to one shared Pkcs11Imzalayici and writes the ImzaSonucModel back as JSON. Requests are handled
 * one at a time, because GetContext is called again only after the previous response is closed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace EImzaLocalProgram
{
    internal static class Program
    {
        /// <summary>
        /// Serves signing requests on localhost one after another; no [STAThread], since
        /// Pkcs11PinPenceresi runs its dialogs on their own STA threads.
        /// </summary>
        private static void Main()
        {
            // HttpListener requires the prefix to end with "/". The port comes from the Port app
            // setting.
            string adres = "http://localhost:" + ConfigurationManager.AppSettings["Port"] + "/";
            Pkcs11Imzalayici imzalayici = new Pkcs11Imzalayici(ConfigurationManager.AppSettings["Pkcs11ModulYolu"]);

            HttpListener dinleyici = new HttpListener();
            dinleyici.Prefixes.Add(adres);
            dinleyici.Start();
            Console.WriteLine("EImzaLocalProgram dinliyor: " + adres);

            while (true)
            {
                // This blocks until a request arrives. The method and path are not checked.
                HttpListenerContext baglam = dinleyici.GetContext();
                ImzaSonucModel sonuc;
                try
                {
                    // The body is read as UTF-8 whatever charset the request declares.
                    string govde = new StreamReader(baglam.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // A body that is not JSON makes DeserializeObject throw, and that error is
                    // reported through the catch. A body of "null" deserializes to null.
                    ImzaIstekModel istek = JsonConvert.DeserializeObject<ImzaIstekModel>(govde);
                    if (istek == null)
                    {
                        throw new InvalidDataException("Istek bos.");
                    }

                    sonuc = imzalayici.Imzala(istek);
                }
                catch (Exception ex)
                {
                    // A failed request is answered and the program goes on serving.
                    sonuc = new ImzaSonucModel { success = false, errorMessage = ex.Message };
                }

                byte[] cevap = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sonuc));
                baglam.Response.ContentType = "application/json; charset=utf-8";
                baglam.Response.OutputStream.Write(cevap, 0, cevap.Length);
                // Closing the response completes it for the client, which waits for this before
                // reading.
                baglam.Response.Close();
            }
        }
    }
}
