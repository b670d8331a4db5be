// Stand-in del componente PDF417 de IDAutomation (IDAutomation.Windows.Forms.PDF417Barcode),
// que ningún registro sirve: solo los miembros que usa SolveTor.Timbre, y codifica con ZXing.Net.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using ZXing;
using ZXing.Common;
using ZXing.PDF417;
using ZXing.PDF417.Internal;

namespace IDAutomation.Windows.Forms.PDF417Barcode
{
    public enum PDF417Modes
    {
        Text
    }

    public enum Resolutions
    {
        TWO_HUNDRED_EIGHT = 208
    }

    public class PDF417Barcode : IDisposable
    {
        public string DataToEncode { get; set; }

        public int PDFErrorCorrectionLevel { get; set; }

        public int PDFColumns { get; set; }

        public PDF417Modes PDFMode { get; set; }

        public bool Truncated { get; set; }

        public Resolutions Resolution { get; set; }

        public Font Font { get; set; }

        /// <summary>
        /// Guarda el símbolo PDF417 de DataToEncode en la ruta, con el formato dado.
        /// </summary>
        public void SaveImageAs(string ruta, ImageFormat formato)
        {
            BarcodeWriter writer = new BarcodeWriter { Format = BarcodeFormat.PDF_417, Options = Opciones(PDFErrorCorrectionLevel, PDFColumns, Truncated) };
            using (Bitmap imagen = writer.Write(DataToEncode))
            {
                if (Resolution != 0)
                    imagen.SetResolution((int)Resolution, (int)Resolution);
                imagen.Save(ruta, formato);
            }
        }

        /// <summary>
        /// Devuelve el símbolo PDF417 como texto: una línea por fila, '█' por módulo oscuro y ' ' por módulo claro.
        /// </summary>
        /// <remarks>El cuarto y el último argumento, cuyo sentido el llamador no muestra, se aceptan sin uso.</remarks>
        public string FontEncoder(string datos, int nivel, int columnas, int sinUso, bool truncado, PDF417Modes modo, bool sinUsoFinal)
        {
            PDF417EncodingOptions opciones = Opciones(nivel, columnas, truncado);
            opciones.Margin = 0;
            opciones.AspectRatio = PDF417AspectRatio.A1;
            BitMatrix matriz = new BarcodeWriterGeneric { Format = BarcodeFormat.PDF_417, Options = opciones }.Encode(datos);

            StringBuilder texto = new StringBuilder();
            for (int y = 0; y < matriz.Height; y++)
            {
                for (int x = 0; x < matriz.Width; x++)
                    texto.Append(matriz[x, y] ? '█' : ' ');
                texto.Append('\n');
            }
            return texto.ToString();
        }

        // PDF417Modes.Text: Compaction.AUTO deja el texto en compactación de texto y pasa a bytes
        // para lo que ésta no admite ('Ñ', acentos).
        private static PDF417EncodingOptions Opciones(int nivel, int columnas, bool truncado)
        {
            return new PDF417EncodingOptions
            {
                Dimensions = new Dimensions(columnas, columnas, 3, 90),
                ErrorCorrection = (PDF417ErrorCorrectionLevel)nivel,
                Compact = truncado,
                Compaction = Compaction.AUTO,
                CharacterSet = "ISO-8859-1"
            };
        }

        public void Dispose()
        {
        }
    }
}
