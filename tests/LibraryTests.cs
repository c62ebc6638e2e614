/*
 * xUnit tests for Certifieds, Signature, Validate and Notify using the test.pfx certificate. Each
 * signing test writes a minimal document under c:\temp\tmp named after a 44-character key and
 * signs it by serial. SignedFile then verifies the signature before the test reads the generated
 * elements.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ClassLibrary;
using Signature = ClassLibrary.Signature;
using Xunit;

public class LibraryTests
{
    /// <summary>
    /// FindsTheCertificateBySerial needs obterCertificado to find this serial with its private key,
    /// so this certificate must also be reachable through it.
    /// </summary>
    static readonly string Serial = new X509Certificate2("test.pfx", "test").SerialNumber;

    static string Key(string model)
    {
        // Twenty digits, then the two model digits, then twenty-two more, for 44 characters; the
        // model decides which file name and root the test writes.
        return "35240112345678000195" + model + "0010000000011000000010";
    }

    static XmlDocument SignedFile(string answer)
    {
        // A successful answer is "1|" plus the signed file's path; CheckSignature without
        // arguments uses the key carried in the signature's own KeyInfo.
        Assert.StartsWith("1|", answer);
        XmlDocument doc = new XmlDocument();
        doc.Load(answer.Substring(2));
        SignedXml signed = new SignedXml(doc);
        signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature")[0]);
        Assert.True(signed.CheckSignature());
        return doc;
    }

    [Fact]
    public void ChoosesACertificateFromTheStore()
    {
        // Field 0 is "0" on success, field 1 is the serial and field 4 is the subject.
        string[] answer = new Certifieds().lerCertificado().Split('|');
        Assert.Equal("0", answer[0]);
        Assert.Equal(answer[4], new Certifieds().obterCertificado(answer[1]).Subject);
    }

    [Fact]
    public void FindsTheCertificateBySerial()
    {
        Assert.True(new Certifieds().obterCertificado(Serial).HasPrivateKey);
        Assert.Null(new Certifieds().obterCertificado("00"));
    }

    [Fact]
    public void SignsAnNfceWithItsQrCodeAndLogsTheSteps()
    {
        string key = Key("65");
        string day = DateTime.Now.ToShortDateString();
        // Cuts year, month and day out of a day/month/year short date, so the file name depends on
        // the culture; deleting the file first leaves only lines written by this run.
        string logFile = @"c:\temp\log\c" + day.Substring(6, 4) + day.Substring(3, 2) + day.Substring(0, 2) + "sharp.txt";
        File.Delete(logFile);
        File.WriteAllText(@"c:\temp\tmp\" + key + "-NFe.xml",
            "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + key + "\" versao=\"4.00\">" +
            "<ide><tpEmis>1</tpEmis><dhEmi>2024-01-15T10:00:00-03:00</dhEmi></ide>" +
            "<total><ICMSTot><vNF>10.00</vNF></ICMSTot></total></infNFe></NFe>");

        XmlDocument doc = SignedFile(new Signature().assinarXml(key, Serial, "", "http://chave", "http://qr", "000001", "CSC"));

        // Each Base64 digest character becomes its lower-case hex code, e.g. 'A' (65) gives "41".
        string digestHex = string.Concat(doc.GetElementsByTagName("DigestValue")[0].InnerText.Select(c => ((int)c).ToString("x")));
        // Day 15 comes from dhEmi, 10.00 from vNF and 000001 from the sixth argument.
        string data = key + "|2|1|15|10.00|" + digestHex + "|000001";
        // SHA-1 of the data plus the CSC, as 40 upper-case hex digits once the dashes are removed.
        string hash = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(data + "CSC"))).Replace("-", "");
        Assert.Equal("http://qr?p=" + data + "|" + hash, doc.GetElementsByTagName("qrCode")[0].InnerText);
        XmlNode urlChave = doc.GetElementsByTagName("urlChave")[0];
        Assert.Equal("http://www.portalfiscal.inf.br/nfe", urlChave.NamespaceURI);
        Assert.Equal("http://chave", urlChave.InnerText);

        string log = File.ReadAllText(logFile);
        // Log lines read method:step:text, and step 8 records the returned answer.
        Assert.Contains("assinarXml:7:Ok", log);
        Assert.Contains("assinarXml:8:Ret=1|", log);
    }

    [Fact]
    public void SignsACteWithItsQrCode()
    {
        string key = Key("57");
        File.WriteAllText(@"c:\temp\tmp\" + key + "-CTe.xml",
            "<CTe xmlns=\"http://www.portalfiscal.inf.br/cte\"><infCte Id=\"CTe" + key + "\" versao=\"3.00\"/></CTe>");

        XmlDocument doc = SignedFile(new Signature().assinarXml(key, Serial, "", "", "http://qr", "", ""));

        // A CTe QR code is just the key and tpAmb=1 as a query string, with no hash.
        Assert.Equal("http://qr?chCTe=" + key + "&tpAmb=1", doc.GetElementsByTagName("qrCodCTe")[0].InnerText);

        // Model 67 reads a -CTe-OS file with a CTeOS root, yet its qrCodCTe still uses the CTe
        // namespace.
        key = Key("67");
        File.WriteAllText(@"c:\temp\tmp\" + key + "-CTe-OS.xml",
            "<CTeOS xmlns=\"http://www.portalfiscal.inf.br/cte\"><infCte Id=\"CTe" + key + "\" versao=\"3.00\"/></CTeOS>");
        doc = SignedFile(new Signature().assinarXml(key, Serial, "", "", "http://qr", "", ""));
        Assert.Equal("http://www.portalfiscal.inf.br/cte", doc.GetElementsByTagName("qrCodCTe")[0].NamespaceURI);
    }

    [Fact]
    public void RefusesToSignWhatItCannot()
    {
        Signature signature = new Signature();
        // Checks run in order: key, file, certificate, then infNFe. The bad serial on a file that
        // lacks infNFe shows that the certificate is read first.
        Assert.Equal("0|Chave inválida", signature.assinarXml("123", Serial, "", "", "", "", ""));
        Assert.Equal("0|Arquivo XML não encontrado", signature.assinarXml(Key("58"), Serial, "", "", "", "", ""));
        string key = Key("55");
        File.WriteAllText(@"c:\temp\tmp\" + key + "-NFe.xml", "<NFe/>");
        Assert.Equal("0|Erro ao ler certificado", signature.assinarXml(key, "00", "", "", "", "", ""));
        Assert.Equal("0|Tag infNFe não encontrada", signature.assinarXml(key, Serial, "", "", "", "", ""));
    }

    [Fact]
    public void ValidatesAgainstTheSchema()
    {
        string xsd = Path.GetTempFileName(), xml = Path.GetTempFileName();
        File.WriteAllText(xsd, "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"vNF\" type=\"xs:decimal\"/></xs:schema>");
        Validate validate = new Validate();

        File.WriteAllText(xml, "<vNF>dez</vNF>");
        Assert.Contains("vNF", validate.validarXml(xml, xsd));
        File.WriteAllText(xml, "<vNF>10.00</vNF>");
        Assert.Equal("Não foi encontrado erro(s) durante a validação", validate.validarXml(xml, xsd));
        File.WriteAllText(xml, "<vNF>10.00");
        // Malformed XML returns a message with this prefix instead of throwing.
        Assert.StartsWith("Ocorreu um erro crítico durante a validação: ", validate.validarXml(xml, xsd));
    }

    [Fact]
    public void ShowsTheTrayBalloon()
    {
        new Notify().Show("Security", "Nota assinada");
        Application.DoEvents();
        // DoEvents runs the queued messages first; the balloon is a BalloonWindow form whose text
        // is the message.
        Assert.Contains(Application.OpenForms.Cast<Form>(), form => form.GetType().Name == "BalloonWindow" && form.Text == "Nota assinada");
    }
}
