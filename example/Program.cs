/*
 * Picks a certificate, signs the key's document with its serial, validates the signed file against
 * the schema argument and shows the answer in a tray balloon.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ClassLibrary;

// Does the billing program's part: Example <chave> <urlQrCode> <urlChave> <idToken> <csc> <xsd>
class Program
{
    static void Main(string[] args)
    {
        string certificado = new Certifieds().lerCertificado();
        Console.WriteLine(certificado);

        string assinatura = new Signature().assinarXml(args[0], certificado.Split('|')[1], "", args[2], args[1], args[3], args[4]);
        Console.WriteLine(assinatura);

        Console.WriteLine(new Validate().validarXml(assinatura.Substring(2), args[5]));

        new Notify().Show("Security", assinatura);
        // Pumps window messages for about five seconds so the balloon shows before the process
        // exits.
        for (int i = 0; i < 50; i++)
        {
            Application.DoEvents();
            Thread.Sleep(100);
        }
    }
}
