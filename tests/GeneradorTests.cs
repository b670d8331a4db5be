/*
 * xUnit tests that build stamps from a CAF fixture and check the results: field values and
 * truncation, the copied CAF data, the RSA signature, text and image barcodes, amount formatting
 * and errors on bad input. Images are decoded back with ZXing and compared with the stamp's XML
 * value. An existing stamp is passed as text, bytes and a file path, and each form must give the
 * same image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;
using ZXing;
using SolveTor.Timbre;

public class GeneradorTests
{
    /// <summary>
    /// Read relative to the working directory, so CAF.xml must sit where the tests run.
    /// </summary>
    static readonly byte[] Caf = File.ReadAllBytes("CAF.xml");
    /// <summary>
    /// Both texts are 47 characters long and contain Ñ or accented letters, so they exercise the
    /// 40-character cut and ISO-8859-1 encoding.
    /// </summary>
    const string Nombre = "COMERCIAL ÑANDÚ Y ASOCIADOS LIMITADA DE CHILLÁN";
    const string Item = "Servicio de asesoría contable mensual diciembre";

    static TED Timbre(TipoDocumento tipo = TipoDocumento.FacturaElectronica, double monto = 119000)
    {
        return Generador.GenerarTimbre("11111111-1", tipo, new DateTime(2026, 12, 9), 7, "22222222-2", Nombre, monto, Item, Caf);
    }

    static XmlElement DD(string valor)
    {
        // Whitespace is kept so that the DD element's OuterXml reproduces the stamp text for the
        // signature check.
        XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(valor);
        return (XmlElement)doc.GetElementsByTagName("DD")[0];
    }

    static string Leer(byte[] imagen)
    {
        BarcodeReader lector = new BarcodeReader();
        lector.Options.PossibleFormats = new[] { BarcodeFormat.PDF_417 };
        // PureBarcode treats the image as the bare symbol, and ISO-8859-1 lets Ñ and accents come
        // back unchanged.
        lector.Options.PureBarcode = true;
        lector.Options.CharacterSet = "ISO-8859-1";
        using (Bitmap bitmap = new Bitmap(new MemoryStream(imagen)))
            return lector.Decode(bitmap).Text;
    }

    [Fact]
    public void TimbreConCodigoFuente_FirmaElDDYCortaA40()
    {
        TED ted = Timbre();
        XmlElement dd = DD(ted.Valor);

        // Names are cut to 40 characters, so the item ends at "mensual di", and 119000 appears
        // without decimals.
        Assert.Equal("11111111-1|33|7|2026-12-09|22222222-2|" + Nombre.Substring(0, 40) + "|119000|" + Item.Substring(0, 40),
            string.Join("|", new[] { "RE", "TD", "F", "FE", "RR", "RSR", "MNT", "IT1" }.Select(t => dd[t].InnerText)));
        XmlDocument caf = new XmlDocument();
        caf.Load(new MemoryStream(Caf));
        // The DA block must be copied unchanged from the CAF.
        Assert.Equal(caf.GetElementsByTagName("DA")[0].OuterXml, dd["CAF"]["DA"].OuterXml);

        // The CAF's modulus and exponent form the public key that checks FRMT, an SHA-1 RSA
        // signature over DD's ISO-8859-1 bytes with CR and LF removed.
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Convert.FromBase64String(caf.GetElementsByTagName("M")[0].InnerText),
            Exponent = Convert.FromBase64String(caf.GetElementsByTagName("E")[0].InnerText)
        });
        byte[] firmado = Encoding.GetEncoding("ISO-8859-1").GetBytes(dd.OuterXml.Replace("\n", "").Replace("\r", ""));
        Assert.True(rsa.VerifyData(firmado, new SHA1Managed(), Convert.FromBase64String(dd.OwnerDocument.GetElementsByTagName("FRMT")[0].InnerText)));

        // The minimum row count is three, and with no margin every row begins with the PDF417
        // start pattern.
        string[] filas = ted.Codigo.TrimEnd('\n').Split('\n');
        Assert.True(filas.Length >= 3);
        Assert.All(filas, f => Assert.StartsWith("████████ █ █ █   ", f));
    }

    [Fact]
    public void TimbreConImagen_GifSeLeeYJpegEsJpeg()
    {
        Func<FormatoPdf417, TED> grafico = formato => Generador.GenerarTimbre("11111111-1", TipoDocumento.FacturaElectronica, DateTime.Today, 7,
            "22222222-2", Nombre, 1000, Item, Caf, TipoPdf417.Grafico, 18, 5, false, formato, Path.GetTempPath());
        TED gif = grafico(FormatoPdf417.Gif);
        Assert.Equal(gif.Valor, Leer(gif.CodigoComoBytes()));
        TED jpeg = grafico(FormatoPdf417.Jpeg);
        // FF D8 FF is the JPEG start marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, jpeg.CodigoComoBytes().Take(3));
    }

    [Fact]
    public void ImagenDeTEDExistente_DesdeTextoBytesYArchivo()
    {
        string ted = Timbre().Valor;
        // The TED is wrapped in a DTE, so the generator must find it inside; a GUID directory
        // keeps runs apart.
        string dte = "<DTE xmlns=\"http://www.sii.cl/SiiDte\" version=\"1.0\"><Documento ID=\"F7T33\">" + ted + "</Documento></DTE>";
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        string archivo = Path.Combine(dir, "dte.xml");
        File.WriteAllText(archivo, dte);

        foreach (string imagen in new[] {
            Generador.GenerarImagenTimbrePorValor(dte, dir),
            Generador.GenerarImagenTimbre(Encoding.UTF8.GetBytes(dte), dir),
            Generador.GenerarImagenTimbre(archivo, dir) })
        {
            Assert.Equal(dir, Path.GetDirectoryName(imagen));
            Assert.Equal(ted, Leer(File.ReadAllBytes(imagen)));
        }
    }

    [Fact]
    public void ImagenDeTEDExistente_DirectorioInexistenteEscribeEnElActual()
    {
        // A missing output directory falls back to a bare file name in the current directory.
        string imagen = Generador.GenerarImagenTimbrePorValor(Timbre().Valor, "/no/existe");
        Assert.Equal("", Path.GetDirectoryName(imagen));
        Assert.True(File.Exists(imagen));
        File.Delete(imagen);
    }

    [Theory]
    [InlineData(TipoDocumento.FacturaElectronica, "1234")]
    [InlineData(TipoDocumento.FacturaExportacion110, "1234.57")]
    public void Monto_ConDecimalesSoloEnExportacion(TipoDocumento tipo, string mnt)
    {
        // 1234.567 loses its decimals on an invoice but rounds to 1234.57 on an export document.
        Assert.Equal(mnt, DD(Timbre(tipo, 1234.567).Valor)["MNT"].InnerText);
    }

    [Fact]
    public void ImagenDeTEDExistente_EntradaVaciaOFaltanteLanza()
    {
        // Each bad input throws a plain Exception whose message names the parameter.
        Assert.Contains("tedXml", Assert.Throws<Exception>(() => Generador.GenerarImagenTimbrePorValor("", "")).Message);
        Assert.Contains("bytesTEDXml", Assert.Throws<Exception>(() => Generador.GenerarImagenTimbre((byte[])null, "")).Message);
        Assert.Contains("rutaTEDXml", Assert.Throws<Exception>(() => Generador.GenerarImagenTimbre("/no/existe.xml", "")).Message);
    }
}
