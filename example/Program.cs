/*
 * Builds a stamp from positional arguments and a CAF file, then prints its XML value, its text
 * barcode and the saved image path.
 */
using System;
using System.Globalization;
using System.IO;
using SolveTor.Timbre;

// Uso: Ejemplo.exe CAF.xml rutEmisor tipo folio rutReceptor razonSocial monto primerItem directorioSalida
class Program
{
    static void Main(string[] args)
    {
        // The amount is parsed with the invariant culture, so a dot separates decimals on any
        // locale.
        TED ted = Generador.GenerarTimbre(args[1], (TipoDocumento)int.Parse(args[2]), DateTime.Today, int.Parse(args[3]),
            args[4], args[5], double.Parse(args[6], CultureInfo.InvariantCulture), args[7], File.ReadAllBytes(args[0]));

        Console.WriteLine(ted.Valor);
        Console.WriteLine(ted.Codigo);
        Console.WriteLine(Generador.GenerarImagenTimbrePorValor(ted.Valor, args[8]));
    }
}
