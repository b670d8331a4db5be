/*
 * Builds the electronic stamp (TED) XML for a tax document and turns it into a PDF417 barcode.
 * GenerarTimbre assembles a DD element from the document data and a CAF XML, signs DD's ISO-8859-1
 * bytes with the CAF's PEM RSA private key using SHA-1, and adds the signature as FRMT. It then
 * encodes the whole TED either as font text through GetPDF417FontCode or as an image through
 * GetPDF417Graphic. The GenerarImagenTimbre overloads instead take existing TED XML from a string,
 * bytes or a file, extract the first TED element and pass it to BaseImageTEDGenerator, which
 * writes a timestamped JPEG or GIF and returns its path. Image rendering goes through a temporary
 * file that is read back as Base64 and then deleted, and all text conversion shares the ISO-8859-1
 * encoding field.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using IDAutomation.Windows.Forms.PDF417Barcode;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SolveTor.Timbre
{
    #region TED

    /// <summary>
    /// Contiene la estructura del TED. Su Código es el código PDF417 si es que se generó.
    /// </summary>
    public class TED
    {
        /// <summary>
        /// The serialized TED XML that was fed to the barcode encoder.
        /// </summary>
        public string Valor { get; set; }

        /// <summary>
        /// Base64 image bytes when the graphic encoder produced it, or the font-encoder's text when
        /// the Fuente type was chosen.
        /// </summary>
        public string Codigo { get; set; }

        /// <summary>
        /// Decodes Codigo as Base64, which only matches the graphic case; BaseImageTEDGenerator
        /// relies on this to write the image file.
        /// </summary>
        public byte[] CodigoComoBytes()
        {
            return Convert.FromBase64String(this.Codigo);
        }

    }

    /// <summary>
    /// Tipo de codificación para la imagen del PDF417 
    /// </summary>
    public enum TipoPdf417
    {
        /// <summary>
        /// Fuente yields a text string meant to be rendered with a PDF417 font; Grafico yields an
        /// image.
        /// </summary>
        Fuente = 1,
        Grafico = 2
    }

    /// <summary>
    /// Also sets the output file extension, since BaseImageTEDGenerator lowercases the member name,
    /// giving "jpeg" or "gif".
    /// </summary>
    public enum FormatoPdf417
    {
        Jpeg = 0,
        Gif = 1
    }

    /// <summary>
    /// Tipos de documentos disponibles para generar el Timbre
    /// </summary>
    public enum TipoDocumento
    {
        FacturaElectronica = 33,
        FacturaElectronicaNoAfectaOExenta = 34,
        BoletaElectronica = 39,
        BoletaExentaElectronica = 41,
        LiquidacionFacturaElectronica = 43,
        FacturaCompraElectronica = 46,
        GuiaDespachoElectronica = 52,
        NotaDebitoElectronica = 56,
        NotaCreditoElectronica = 61,
        FacturaExportacion110 = 110,
        FacturaExportacion111 = 111,
        FacturaExportacion112 = 112
    }

    #endregion

    /// <summary>
    /// Clase que contiene métodos para generar el Timbre Electrónico
    /// </summary>
    public class Generador
    {
        /// <summary>
        /// Every member is static, so instances are never needed.
        /// </summary>
        private Generador()
        {
        }

        public static string GenerarImagenTimbrePorValor(string tedXml, string directorioResultado)
        {
            // A directory that does not exist falls back to "", which makes Path.Combine produce a
            // file in the current working directory.
            if (!Directory.Exists(directorioResultado))
                directorioResultado = "";
            
            // Defaults are 18 columns, error-correction level 5, not truncated, and JPEG.
            return GenerarImagenTimbrePorValor(tedXml, 18, 5, false, directorioResultado);
        }

        public static string GenerarImagenTimbrePorValor(string tedXml, int pdfColumas, int pdfNivelCorreccion, bool pdfTruncado, string directorioResultado, FormatoPdf417 pdfFormato = FormatoPdf417.Jpeg)
        {
            if (string.IsNullOrEmpty(tedXml))
                throw new Exception("Debe proporcionar un valor valido para el parametro: tedXml");

            if (!Directory.Exists(directorioResultado))
                directorioResultado = "";

            XmlDocument xDoc = new XmlDocument();
            // Keeps whitespace nodes so the extracted TED text keeps the layout it had in the
            // input.
            xDoc.PreserveWhitespace = true;
            xDoc.LoadXml(tedXml);

            // Takes the first TED element anywhere in the document; input with no TED element
            // fails here. Its OuterXml may carry a namespace declaration, which
            // BaseImageTEDGenerator strips.
            string xmlTED = xDoc.GetElementsByTagName("TED")[0].OuterXml;

            return BaseImageTEDGenerator(xmlTED, pdfColumas, pdfNivelCorreccion, pdfTruncado, directorioResultado, pdfFormato);
        } 

        /// <summary>
        /// Método utilizado para generar la imagen del TED a partir de los bytes del XML del TED.
        /// </summary>
        public static string GenerarImagenTimbre(byte[] bytesTEDXml, string directorioResultado)
        {
            if (!Directory.Exists(directorioResultado))
                directorioResultado = "";

            return GenerarImagenTimbre(bytesTEDXml, 18, 5, false, directorioResultado);
        }

        public static string GenerarImagenTimbre(byte[] bytesTEDXml, int pdfColumas, int pdfNivelCorreccion, bool pdfTruncado, string directorioResultado, FormatoPdf417 pdfFormato = FormatoPdf417.Jpeg)
        {
            if (bytesTEDXml == null)
                throw new Exception("Debe proporcionar un valor valido para el parametro: bytesTEDXml");
            
            XmlDocument xDoc = new XmlDocument();

            using (MemoryStream memStream = new MemoryStream(bytesTEDXml))
            {
                xDoc.PreserveWhitespace = true;
                // Loading from the stream lets the XML declaration or byte-order mark decide how
                // the bytes are decoded.
                xDoc.Load(memStream);
            }

            if (!Directory.Exists(directorioResultado))
                directorioResultado = "";

            string xmlTED = xDoc.GetElementsByTagName("TED")[0].OuterXml;

            return BaseImageTEDGenerator(xmlTED, pdfColumas, pdfNivelCorreccion, pdfTruncado, directorioResultado, pdfFormato);
        }

        /// <summary>
        /// Metodo sobrecargado. Aqui se usa la ruta del TED en archivo en lugar de los bytes.
        /// </summary>
        public static string GenerarImagenTimbre(string rutaTEDXml, string directorioResultado)
        {
            if (!Directory.Exists(directorioResultado))
                directorioResultado = "";

            return GenerarImagenTimbre(rutaTEDXml, 18, 5, false, directorioResultado);
        }

        public static string GenerarImagenTimbre(string rutaTEDXml, int pdfColumas, int pdfNivelCorreccion, bool pdfTruncado, string directorioResultado, FormatoPdf417 pdfFormato = FormatoPdf417.Jpeg)
        {
            // A null or empty path and a path to a file that does not exist are rejected the same
            // way.
            if (string.IsNullOrEmpty(rutaTEDXml) || !File.Exists(rutaTEDXml))
                throw new Exception("Debe proporcionar un valor valido para el parametro: rutaTEDXml");

            if (!Directory.Exists(directorioResultado))
                directorioResultado = "";

            XmlDocument xDoc = new XmlDocument();
            xDoc.PreserveWhitespace = true;
            xDoc.Load(rutaTEDXml);

            string xmlTED = xDoc.GetElementsByTagName("TED")[0].OuterXml;

            return BaseImageTEDGenerator(xmlTED, pdfColumas, pdfNivelCorreccion, pdfTruncado, directorioResultado, pdfFormato);
        }


        private static string BaseImageTEDGenerator(string TEDtoEncode,
            int pdfColumas, int pdfNivelCorreccion, bool pdfTruncado, string directorioResultado, FormatoPdf417 pdfFormato = FormatoPdf417.Jpeg)
        {
            // Turns null into "" so Path.Combine below does not receive null.
            if (string.IsNullOrEmpty(directorioResultado))
                directorioResultado = "";

            // Removes the default namespace declaration before encoding, so the barcode holds TED
            // without it.
            TEDtoEncode = TEDtoEncode.Replace(" xmlns=\"http://www.sii.cl/SiiDte\"", "");
            TED ted = new TED();
            ted.Valor = TEDtoEncode;
            ted.Codigo = GetPDF417Graphic(ted.Valor, pdfColumas, pdfNivelCorreccion, pdfTruncado, pdfFormato, directorioResultado);
            var ext = pdfFormato.ToString().ToLowerInvariant();
            // The name carries a local timestamp down to ten-thousandths of a second, e.g.
            // "TED_Generado_" plus 18 digits plus ".jpeg"; two calls within the same tick would
            // get the same name.
            var nombre = String.Format("TED_Generado_{0}.{1}", DateTime.Now.ToString("yyyyMMddHHmmssffff"), ext);
            var archivo = Path.Combine(directorioResultado, nombre);
            // Writes the decoded image and returns the combined path, which is relative when the
            // directory fell back to "".
            File.WriteAllBytes(archivo, ted.CodigoComoBytes());
            return archivo;
        }


		/// <summary>
		/// Detects a fractional part by subtracting the integer-truncated value, e.g. 12.5 - 12 =
		/// 0.5 gives true, while 12.0 gives false.
		/// </summary>
		private static bool isDecimal(double value)
		{
			if ((value - (int)value) != 0)
				return true;
			else
				return false; 
		}
		


        /// <summary>
        /// Shared by the CAF conversion helpers and by the bytes that get signed, so the signed
        /// text and the parsed CAF use one encoding.
        /// </summary>
        public static Encoding ENCODING_ISO_8859_1 = Encoding.GetEncoding("ISO-8859-1");


		/// <summary>
		/// Método que genera el codigo TED. 
		/// Se truncan los nombres o razones sociales que sobrepasen los 40 caracteres.
		/// El uso de este método supone que el método de generación es FUENTE y el nivel de corrección de errores es 5.
		/// </summary>
		/// <param name="descripcionPrimeraLinea">Se trunca a 40 caracteres</param>
		public static TED GenerarTimbre(string rutEmisor, TipoDocumento tipoDTE, DateTime fechaEmision, int folio, string rutReceptor, string nombreReceptor, double montoTotal, string descripcionPrimeraLinea, byte[] caf)
		{
			// Defaults are font encoding, 18 columns, level 5, truncated, JPEG and an empty
			// temporary directory.
			return GenerarTimbre(rutEmisor, tipoDTE, fechaEmision, folio, rutReceptor, nombreReceptor, montoTotal, descripcionPrimeraLinea, caf, TipoPdf417.Fuente, 18, 5, true, FormatoPdf417.Jpeg, string.Empty);
		}

        /// <summary>
        /// Método que genera el codigo TED. 
        /// Se truncan los nombres o razones sociales que sobrepasen los 40 caracteres.
        /// </summary>
        /// <param name="descripcionPrimeraLinea">Se trunca a 40 caracteres</param>
        /// <param name="pdfColumas">La cantidad de columnas para el PDF417.</param>
        /// <param name="pdfNivelCorreccion">Nivel de corrección del PDF417. Se recomienda 5.</param>
        public static TED GenerarTimbre(string rutEmisor, TipoDocumento tipoDTE, DateTime fechaEmision, int folio, string rutReceptor, string nombreReceptor, double montoTotal, string descripcionPrimeraLinea, byte[] caf, TipoPdf417 pdfTipo, int pdfColumas, int pdfNivelCorreccion, bool pdfTruncado, FormatoPdf417 pdfFormato, string directorioTemporal)
        {
#pragma warning disable 612, 618
			// Document types other than the three export types get a whole amount, truncated
			// toward zero: 1190.7 becomes 1190.
			if (isDecimal(montoTotal) && tipoDTE != TipoDocumento.FacturaExportacion110 && tipoDTE != TipoDocumento.FacturaExportacion111 && tipoDTE != TipoDocumento.FacturaExportacion112)
			{
				montoTotal = (long) montoTotal;
			}
#pragma warning restore 612, 618

			string xmlCAF = ConvertToString(caf);

			// Rewrites only the exact declaration without an encoding, so the parser reads the
			// bytes as ISO-8859-1 to match ConvertToString; declarations written any other way are
			// left untouched.
			xmlCAF = xmlCAF.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?>");
			caf = ConvertToBytes(xmlCAF);

			XmlDocument xDocTimbre = new XmlDocument();
            xDocTimbre.PreserveWhitespace = true;

            // Root TED element with version 1.0; DD and later FRMT are its two children.
            XmlElement tagTED = xDocTimbre.CreateElement("TED");
            XmlAttribute attTED = xDocTimbre.CreateAttribute("version");
            tagTED.Attributes.Append(attTED);
            tagTED.Attributes["version"].Value = "1.0";

            xDocTimbre.AppendChild(tagTED);

            // DD holds everything that gets signed, and its children are appended in a fixed
            // order. Changing that order or their content changes the signed bytes.
            XmlElement tagDD = xDocTimbre.CreateElement("DD");

            tagTED.AppendChild(tagDD);

            XmlElement tagRE = xDocTimbre.CreateElement("RE");
            tagRE.InnerText = rutEmisor;
            tagDD.AppendChild(tagRE);

            XmlElement tagTD = xDocTimbre.CreateElement("TD");
            tagTD.InnerText = ((int)tipoDTE).ToString();
            tagDD.AppendChild(tagTD);

            XmlElement tagF = xDocTimbre.CreateElement("F");
            tagF.InnerText = folio.ToString();
            tagDD.AppendChild(tagF);

            XmlElement tagFE = xDocTimbre.CreateElement("FE");
            // Only the date part is kept, formatted as year-month-day.
            tagFE.InnerText = fechaEmision.ToString("yyyy-MM-dd");
            tagDD.AppendChild(tagFE);

            XmlElement tagRR = xDocTimbre.CreateElement("RR");
            tagRR.InnerText = rutReceptor;
            tagDD.AppendChild(tagRR);

            XmlElement tagRSR = xDocTimbre.CreateElement("RSR");
            // Receiver names longer than 40 characters keep only their first 40.
            tagRSR.InnerText = (nombreReceptor.Length > 40) ? nombreReceptor.Substring(0, 40) : nombreReceptor;
            tagDD.AppendChild(tagRSR);

            XmlElement tagMNT = xDocTimbre.CreateElement("MNT");
            // Rounds to two decimals and swaps a culture comma for a dot, e.g. 1234.567 becomes
            // "1234,57" under a comma culture and then "1234.57"; whole amounts print with no
            // decimals.
            tagMNT.InnerText = Math.Round(montoTotal, 2).ToString().Replace(",", ".");
            tagDD.AppendChild(tagMNT);

            XmlElement tagIT1 = xDocTimbre.CreateElement("IT1");
            tagIT1.InnerText = (descripcionPrimeraLinea.Length > 40) ? descripcionPrimeraLinea.Substring(0, 40) : descripcionPrimeraLinea;
            tagDD.AppendChild(tagIT1);

            XmlDocument xDocCAF = new XmlDocument();
            xDocCAF.PreserveWhitespace = true;

            using (MemoryStream memStream = new MemoryStream(caf))
                xDocCAF.Load(memStream);

            XmlNode nodoCAF = xDocCAF.GetElementsByTagName("CAF")[0];

            XmlElement tagCAF = xDocTimbre.CreateElement("CAF");

            XmlAttribute attCAF = xDocTimbre.CreateAttribute("version");
            tagCAF.Attributes.Append(attCAF);
            tagCAF.Attributes["version"].Value = "1.0";

            // Copies the CAF's children but not its own attributes; the version attribute is set
            // fresh above.
            tagCAF.InnerXml = nodoCAF.InnerXml;

            tagDD.AppendChild(tagCAF);

            XmlElement tagTSTED = xDocTimbre.CreateElement("TSTED");
            // Local generation time, so each call produces a different DD and therefore a
            // different signature.
            tagTSTED.InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            tagDD.AppendChild(tagTSTED);

            string xmlDD = tagDD.OuterXml;
            // Strips the line breaks that the whitespace-preserving CAF copy carried in, so the
            // signed text has none.
            xmlDD = xmlDD.Replace("\n", "");
            xmlDD = xmlDD.Replace("\r", "");
            xmlDD = xmlDD.Replace(" xmlns=\"http://www.sii.cl/SiiDte\"", "");

            XmlDocument xDocDD = new XmlDocument();
            // Reparsing without PreserveWhitespace drops whitespace-only nodes, so OuterXml below
            // gives a compact serialization.
            xDocDD.LoadXml(xmlDD);

            // These are the exact bytes that get signed.
            var bytesDD = ENCODING_ISO_8859_1.GetBytes(xDocDD.OuterXml);

            // RSASK carries the private key as PEM text; BouncyCastle parses it into a key pair,
            // and its private CRT part is converted to .NET RSA parameters.
            string llaveRSA = xDocCAF.GetElementsByTagName("RSASK")[0].InnerText;
            byte[] privateKey = Encoding.UTF8.GetBytes(llaveRSA);

            RSAParameters rsaParams;
            using (MemoryStream memStream = new MemoryStream(privateKey))
            using (StreamReader reader = new StreamReader(memStream))
            {
                PemReader pemReader = new PemReader(reader);
                var keyPair = pemReader.ReadObject() as Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair;
                rsaParams = DotNetUtilities.ToRSAParameters(keyPair.Private as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters);
            }
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(rsaParams);
            // RSACryptoServiceProvider.SignData hashes the bytes with SHA-1 and produces a PKCS#1
            // v1.5 signature, which is stored Base64 encoded.
            byte[] bytesFirma = rsa.SignData(bytesDD, new SHA1Managed());
            string sig = Convert.ToBase64String(bytesFirma);

            XmlElement tagFRMT = xDocTimbre.CreateElement("FRMT");

            XmlAttribute attFRMT = xDocTimbre.CreateAttribute("algoritmo");
            tagFRMT.Attributes.Append(attFRMT);
            tagFRMT.Attributes["algoritmo"].Value = "SHA1withRSA";
            tagFRMT.InnerText = sig;

            // FRMT is appended to TED after DD, so the signature itself is outside the signed
            // bytes.
            tagTED.AppendChild(tagFRMT);

            if (!Directory.Exists(directorioTemporal))
                directorioTemporal = "";

            TED ted = new TED();
            // Strips any empty namespace declarations from the serialized TED before it is
            // encoded.
            ted.Valor = xDocTimbre.OuterXml.Replace(" xmlns=\"\"", "");
            // The pdfTipo value decides whether Codigo holds font text or Base64 image bytes.
            ted.Codigo = pdfTipo == TipoPdf417.Fuente ?
                GetPDF417FontCode(ted.Valor, pdfColumas, pdfNivelCorreccion, pdfTruncado) :
                GetPDF417Graphic(ted.Valor, pdfColumas, pdfNivelCorreccion, pdfTruncado, pdfFormato, directorioTemporal);

            return ted;
        }


        private static byte[] ConvertToBytes(string str)
        {
            return ENCODING_ISO_8859_1.GetBytes(str);
        }

        private static string ConvertToString(byte[] bytes)
        {
            return ENCODING_ISO_8859_1.GetString(bytes);
        }


        private static string GetPDF417FontCode(string ted, int columns, int level, bool truncated)
        {
            using (PDF417Barcode p417 = new PDF417Barcode())
            {
                // Returns the font-encoded string directly; nothing is written to disk in this
                // path.
                return p417.FontEncoder(ted, level, columns, 5, truncated, PDF417Modes.Text, true);
            }
        }

        private static string GetPDF417Graphic(string ted, int columns, int level, bool truncated, FormatoPdf417 format, string tempPath)
        {
            string val = "";
            using (PDF417Barcode p417 = new PDF417Barcode())
            {
                p417.DataToEncode = ted;

                p417.PDFErrorCorrectionLevel = level;
                p417.PDFColumns = columns;
                p417.PDFMode = PDF417Modes.Text;
                p417.Truncated = truncated;
                p417.Resolution = Resolutions.TWO_HUNDRED_EIGHT;

                if (!Directory.Exists(tempPath))
                    tempPath = "";

                // The temporary file is named with a fresh GUID and no extension, in tempPath or
                // in the current directory when tempPath was missing.
                var tmpFile = Path.Combine(tempPath, Guid.NewGuid().ToString());
                p417.SaveImageAs(tmpFile, format == FormatoPdf417.Jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Gif);

                // The image is read back fully before the delete is tried, so the returned value
                // does not depend on the delete.
                val = Convert.ToBase64String(File.ReadAllBytes(tmpFile));
                try
                {
                    // A failed delete is swallowed, which leaves the temporary file behind but
                    // still returns the image.
                    File.Delete(tmpFile);
                }
                catch
                {
                }
            }
            return val;
        }

        /// <summary>
        /// Same flow as the overload above, plus a Font built from fontSize with an empty family
        /// name; tempPath is used as given, without the existence check.
        /// </summary>
        private static string GetPDF417Graphic(string ted, int columns, int level, float fontSize, bool truncated, FormatoPdf417 format, string tempPath)
        {
            string val = "";
            using (PDF417Barcode p417 = new PDF417Barcode())
            {
                p417.DataToEncode = ted;
                p417.PDFErrorCorrectionLevel = level;
                p417.PDFColumns = columns;
                p417.PDFMode = PDF417Modes.Text;
                p417.Truncated = truncated;
                p417.Resolution = Resolutions.TWO_HUNDRED_EIGHT;
                p417.Font = new Font("", fontSize);

                var tmpFile = Path.Combine(tempPath, Guid.NewGuid().ToString());
                p417.SaveImageAs(tmpFile, format == FormatoPdf417.Jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Gif);

                val = Convert.ToBase64String(File.ReadAllBytes(tmpFile));
                try
                {
                    File.Delete(tmpFile);
                }
                catch
                {
                }
            }
            return val;
        }


    }
}
