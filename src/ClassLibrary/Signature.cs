/*
 * Signs an XML file on disk with a certificate from the current user's store and writes a signed
 * copy beside it. assinarXml takes the document type from two digits of the key and loads
 * <key>-<tipo>.xml from a fixed folder. It asks Certifieds for the certificate by serial number
 * and signs each matching inf element. For some models it also adds a QR supplement, built with
 * getValueXml, stringToHex and stringToHash. Results come back as "1|path" or "0|message", and
 * each step is logged through Util.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.IO;
using System.Runtime.InteropServices;

namespace ClassLibrary
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Signature
    {

        Util util;

        public Signature()
        {
            util = new Util();
        }

        /// <summary>
        /// _key is the base of both file names, and _cert must equal a certificate serial number
        /// exactly.
        /// </summary>
        public string assinarXml(string _key, string _cert, string _pwd, string _url, string _qr, string _tok, string _csc)
        {


            util.gravarLog("assinarXml:0:Key=" + _key + ":Cert=" + _cert + ":Pwd=***" + ":Url=" + _url + ":Qr=" + _qr + ":Tok=" + _tok + ":Csc=***");

            string r;

            try {


            // Keys shorter than 44 characters are rejected before fixed positions are read from
            // them.
            if (_key.Length < 44) {
                return "0|Chave inválida";
            }


            // Characters 20–21 select the model. "65" gives tipo and inf "NFe", so the input is
            // <key>-NFe.xml and infNFe is signed. "67" gives tag CTeOS and element infCte.
            // Non-digits make int.Parse throw, which ends in the catch.
            string _mod = _key.Substring(20, 2);
            string _tipo = util.tipoPelomodelo(int.Parse(_mod));
            string _inf = util.infPelomodelo(int.Parse(_mod));


            string pasta = @"c:\temp\tmp\";
            string arquivo = pasta + _key + "-" + _tipo + ".xml";
            string arquivoass = pasta + _key + "-" + _tipo + "-ass.xml";
            // The namespace uses tipo before any hyphen, lowercased: "CTe-OS" gives "cte".
            string _url_portal = @"http://www.portalfiscal.inf.br/" + _tipo.Split('-')[0].ToLower();


            if (File.Exists(arquivo))
            {
                // OK
            }
            else
            {
                return "0|Arquivo XML não encontrado";
            }


            // Removing an old signed file lets the final File.Exists check show whether this run
            // found an inf element.
            if (File.Exists(arquivoass))
            {
                File.Delete(arquivoass);
            }

            

            util.gravarLog("assinarXml:1:" + pasta + ":" + arquivo + ":" + arquivoass);


            Certifieds cert = new Certifieds();
            X509Certificate2 objCert = cert.obterCertificado(_cert);

            if (objCert == null)
            {
                return "0|Erro ao ler certificado";
            }

            util.gravarLog("assinarXml:2:Cert Ok");

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.Load(arquivo);

            // The tag name is tipo without hyphens, and only the direct children of that tag are
            // searched for the inf element.
            XmlNodeList requestNodes = doc.GetElementsByTagName(_tipo.Replace("-", ""));
            foreach (XmlNode req in requestNodes)
            {

                util.gravarLog("assinarXml:3:Lendo conteudo " + _tipo);

                foreach (XmlNode det in req.ChildNodes)
                {

                    util.gravarLog("assinarXml:4:Lendo detalhe das tags");

                    if (det.Name.Equals("inf" + _inf))
                    {
                        util.gravarLog("assinarXml:5:Tag inf" + _inf);
                        Reference refInf = new Reference();
                        // The reference targets the inf element's Id, so only that element is
                        // digested; a missing Id throws into the catch.
                        refInf.Uri = "#" + det.Attributes["Id"].Value;

                        SignedXml xml = new SignedXml(doc);
                        xml.SigningKey = objCert.PrivateKey;
                        refInf.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                        refInf.AddTransform(new XmlDsigC14NTransform());
                        xml.AddReference(refInf);

                        KeyInfo keyData = new KeyInfo();
                        keyData.AddClause(new KeyInfoX509Data(objCert));

                        xml.KeyInfo = keyData;

                        xml.ComputeSignature();

                        XmlElement xmlSignature = xml.GetXml();




                        // Gerar QRCode no XML de saida caso seja NFCe ou Cte
                        if (_mod.Equals("65")) {
                            // A missing value comes back as an empty string, and an empty dhEmi
                            // then makes Substring(8, 2) throw.
                            string _tpEmis = getValueXml(doc, "ide", "tpEmis");
                            string _dhEmi = getValueXml(doc, "ide", "dhEmi");
                            string _vNF = getValueXml(doc, "ICMSTot", "vNF");
                            string _DigestValue = getValueXml(xmlSignature, "Reference", "DigestValue");
                            string _DigestValueHex = stringToHex(_DigestValue);
                            // The hash input is the key, the fixed fields 2 and 1, and two
                            // characters of dhEmi from index 8 (the day when it starts
                            // yyyy-MM-dd). Then come vNF, the hex digest, and _tok joined directly
                            // to _csc. The QR text repeats these fields with the hash in place of
                            // _csc.
                            string strAdicionais = _key + "|2" + "|1" + "|" + _dhEmi.Substring(8, 2) + "|" + _vNF + "|" + _DigestValueHex + "|" + _tok + _csc;
                            string _cHashQRCode = stringToHash(strAdicionais);

                            util.gravarLog("assinarXml:6:te=" + _tpEmis + ":dh=" + _dhEmi + ":vt=" + _vNF + ":dv=" + _DigestValue + ":dg=" + _DigestValueHex + ":hash=" + _cHashQRCode);

                            XmlElement _infNFeSupl = doc.CreateElement("infNFeSupl", _url_portal);

                            XmlElement qrCode = doc.CreateElement("qrCode", _url_portal);
                            qrCode.InnerText = _qr + "?p=" + _key + "|2" + "|1" + "|" + _dhEmi.Substring(8, 2) + "|" + _vNF + "|" + _DigestValueHex + "|" + _tok + "|" + _cHashQRCode;
                            _infNFeSupl.AppendChild(qrCode);

                            XmlElement _urlChave = doc.CreateElement("urlChave", _url_portal);
                            _urlChave.InnerText = _url;
                            _infNFeSupl.AppendChild(_urlChave);

                            // The supplement lies outside the referenced inf element, so adding it
                            // after ComputeSignature leaves the digest valid; it precedes the
                            // Signature node.
                            req.AppendChild(doc.ImportNode(_infNFeSupl, true));

                        }


                        if (_mod.Equals("57") || _mod.Equals("67")) {

                            XmlElement _infCTeSupl = doc.CreateElement("infCTeSupl", _url_portal);
                            XmlElement _qrCodCTe = doc.CreateElement("qrCodCTe", _url_portal);

                            _qrCodCTe.InnerText = _qr + "?chCTe=" + _key + "&tpAmb=1";
                            _infCTeSupl.AppendChild(_qrCodCTe);
                            _infCTeSupl.RemoveAttribute("xmlns");

                            req.AppendChild(doc.ImportNode(_infCTeSupl, true));

                        }




                        req.AppendChild(doc.ImportNode(xmlSignature, true));



                        // The whole document is rewritten for each inf element found.
                        String textoXMLAssinado = doc.OuterXml;
                        StreamWriter sw = File.CreateText(arquivoass);
                        sw.Write(textoXMLAssinado);
                        sw.Close();
                        util.gravarLog("assinarXml:7:Ok");
                    }
                }
            }
            r = File.Exists(arquivoass) ? "1|" + arquivoass : "0|Tag inf" + _inf + " não encontrada";
            } catch (Exception ex)
            {
                // Any failure returns "0|" with the full exception text instead of propagating.
                r = "0|" + ex.ToString();
            }

            util.gravarLog("assinarXml:8:Ret=" + r);
            return r;
        }


        /// <summary>
        /// Returns the inner text of the first direct child named elemento within the first grupo
        /// element, or "" if either is absent.
        /// </summary>
        public string getValueXml(XmlDocument obj, string grupo, string elemento)
        {
            XmlNodeList grupos = obj.GetElementsByTagName(grupo);
            if (grupos.Count > 0)
            {
                XmlNode noGrupo = grupos[0];
                foreach (XmlNode filho in noGrupo)
                {
                    if (filho.Name.Equals(elemento))
                    {
                        return filho.InnerText;
                    }
                }
            }

            return "";
        }


        /// <summary>
        /// Same lookup within obj's descendants, so DigestValue comes from the signature just
        /// computed.
        /// </summary>
        public string getValueXml(XmlElement obj, string grupo, string elemento)
        {
            XmlNodeList grupos = obj.GetElementsByTagName(grupo);
            if (grupos.Count > 0)
            {
                XmlNode noGrupo = grupos[0];
                foreach (XmlNode filho in noGrupo)
                {
                    if (filho.Name.Equals(elemento))
                    {
                        return filho.InnerText;
                    }
                }
            }

            return "";
        }


        /// <summary>
        /// Writes each char code as unpadded lowercase hex: "A" gives "41", "/" gives "2f".
        /// </summary>
        public string stringToHex(string str)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char t = str[i];
                sb.Append(((short)t).ToString("x"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as 40 uppercase hex characters.
        /// </summary>
        private string stringToHash(string input)
        {
            using (var sha = new SHA1Managed())
            {
                byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder(hashBytes.Length * 2);
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("X2"));
                }

                return sb.ToString();
            }
        }



    }
}
