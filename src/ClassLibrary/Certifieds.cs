using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace ClassLibrary
{
    /// <summary>
    /// AutoDual gives COM clients a class interface to these public methods.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Certifieds
    {
        public Certifieds()
        {

        }

        /// <summary>
        /// Returns "0|serial|notBefore|notAfter|subject" when one certificate is chosen, else
        /// "1|Erro". Here 0 means success, the reverse of assinarXml. The dates use the current
        /// culture.
        /// </summary>
        public string lerCertificado()
        {
            string r = "1|Erro";


            // Opens the local user certificate store.
            X509Store storeMy = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            storeMy.Open(OpenFlags.ReadOnly);

            // Gets the certificate collection from the store.
            X509Certificate2Collection certCollection = storeMy.Certificates;

            // Displays the certificate collection in a selection dialog box. 
            // The user can select only one certificate. 
            X509Certificate2Collection fcollection = certCollection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            // Only certificates whose time range covers now are offered; with validOnly false,
            // chains are not checked.
            X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(fcollection, "Certificados", "Selecionar um dos certificados listados", X509SelectionFlag.SingleSelection);

            

            if (scollection.Count == 1)
            {
                r = "0|";
                r += scollection[0].SerialNumber + "|";
                r += scollection[0].NotBefore.ToString() + "|";
                r += scollection[0].NotAfter.ToString() + "|";
                r += scollection[0].Subject;
            }
            return r;

        }


        /// <summary>
        /// Searches every certificate in the store, expired ones too. The last match wins, and the
        /// result is null if none matches. SerialNumber is uppercase hex and == is case-sensitive.
        /// </summary>
        public X509Certificate2 obterCertificado(string _serial)
        {
            X509Certificate2 r = null;


            // Opens the local user certificate store.
            X509Store storeMy = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            storeMy.Open(OpenFlags.ReadOnly);

            // Gets the certificate collection from the store.
            X509Certificate2Collection certCollection = storeMy.Certificates;


            foreach (X509Certificate2 cert in certCollection)
            {
                if (cert.SerialNumber == _serial)
                {
                    r = cert;
                }
            }


            return r;

        }
    }
}
