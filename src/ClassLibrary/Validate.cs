/*
 * Validates an XML file against one XSD and returns one message: a default no-errors text, the
 * last validation message, or a fatal parse error.
 */
using System.Xml;
using System.Xml.Schema;
using System.Runtime.InteropServices;

namespace ClassLibrary
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Validate
    {
        string erros;

        public Validate()
        {
        }

        public string validarXml(string xml, string xsd)
        {
            this.erros = "Não foi encontrado erro(s) durante a validação";
            XmlReaderSettings objXmlReaderSettings = new XmlReaderSettings();
            objXmlReaderSettings.ValidationType = ValidationType.Schema;
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            objXmlReaderSettings.Schemas = schemaSet;

            // A null target namespace makes the schema's own targetNamespace apply; xsd and xml
            // are paths or URIs.
            schemaSet.Add(null, xsd);

            objXmlReaderSettings.ValidationEventHandler += new ValidationEventHandler(ValidationEventHandler);

            XmlReader validador = XmlReader.Create(xml, objXmlReaderSettings);
            try
            {
                while (validador.Read()) ;
            }
            catch (XmlException e)
            {
                // Malformed XML stops reading and replaces any earlier message.
                this.erros = "Ocorreu um erro crítico durante a validação: " + e.Message;
            }
            finally
            {
                validador.Close();
            }

            return erros;
            
        }

        /// <summary>
        /// Executado quando ocorre um erro na validação do XML.
        /// </summary>
        private void ValidationEventHandler(object Sender, ValidationEventArgs args)
        {
            // Each event overwrites erros, so only the last validation message is returned.
            this.erros = args.Message;
        }
    }
}
