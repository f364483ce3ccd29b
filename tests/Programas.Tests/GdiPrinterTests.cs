/*
 * Runs gdiprint.exe under mono against the CUPS queue "Recibo" set up by a shell stub, then judges
 * each run by its exit code, its stdout and the PDF the queue writes. The queue's output folder
 * comes from the stub once, at class load, so every test shares the same queue and folder.
 * Imprimir writes the ticket text to a temp file, prints it and waits for a new PDF. The tests
 * check the page size for an explicit and a default format, the laid-out text, and the usage and
 * missing-file errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Programas.Tests.Proceso;

namespace Programas.Tests
{
    // gdiprint.exe bajo mono, sobre la cola CUPS "Recibo" de stubs/receipt-printer.sh.
    public class GdiPrinterTests
    {
        private static readonly string Gdiprint = Path.Combine(Raiz, "src/FennoRo/bin/Debug/net48/gdiprint.exe");
        /// <summary>
        /// The stub script's whole stdout, trimmed, is taken as the folder where the queue drops
        /// its PDFs.
        /// </summary>
        private static readonly string CarpetaPdf = Ejecutar("bash", null, "stubs/receipt-printer.sh").Salida.Trim();

        private static (int Codigo, string Salida, string Pdf) Imprimir(string texto, params string[] formato)
        {
            string ticket = Path.GetTempFileName();
            File.WriteAllText(ticket, texto);
            // Files already in the folder are recorded so that PDFs from earlier prints are not
            // taken as this print's result.
            string[] antes = Directory.GetFiles(CarpetaPdf);
            // Any format arguments, such as "80", follow the printer name and the ticket path.
            var (codigo, salida) = Ejecutar("mono", null, new[] { Gdiprint, "Recibo", ticket }.Concat(formato).ToArray());
            // Polls up to 100 times, 300 ms apart, about 30 s in all. A new file counts only once
            // pdfinfo exits 0 on it, so a PDF still being written is retried. If none appears, Pdf
            // is null.
            for (int i = 0; i < 100; i++)
            {
                string pdf = Directory.GetFiles(CarpetaPdf).Except(antes).FirstOrDefault();
                if (pdf != null && Ejecutar("pdfinfo", null, pdf).Codigo == 0) return (codigo, salida, pdf);
                Thread.Sleep(300);
            }
            return (codigo, salida, null);
        }

        [Fact]
        public void ImprimeCadaLineaEnRolloDe80()
        {
            // The input mixes \r\n and \n line endings and includes a non-ASCII Ñ and a tab, to
            // check that each one comes out as a line of its own.
            var (codigo, salida, pdf) = Imprimir("QUAROZA RESTAURANT\r\nÑoquis de la casa\n2 x Lomo\t$ 45.00\nTOTAL: $ 90.00\n", "80");

            Assert.Equal(0, codigo);
            Assert.Equal("OK", salida.Trim());
            Assert.NotNull(pdf);
            Assert.Contains("Page size:       226 x 841 pts", Ejecutar("pdfinfo", null, pdf).Salida);
            string leido = Ejecutar("pdftotext", null, "-layout", pdf, "-").Salida;
            Assert.Contains("QUAROZA RESTAURANT\n", leido);
            Assert.Contains("Ñoquis de la casa\n", leido);
            // With -layout, the tab between the item and its price is expected as a run of spaces.
            Assert.Contains("2 x Lomo    $ 45.00\n", leido);
            Assert.Contains("TOTAL: $ 90.00\n", leido);
        }

        [Fact]
        public void SinFormatoImprimeEnRolloDe58()
        {
            // Without a format argument the page must come out narrower than with "80".
            var (codigo, _, pdf) = Imprimir("Mesa 4\n");

            Assert.Equal(0, codigo);
            Assert.NotNull(pdf);
            Assert.Contains("Page size:       163 x 841 pts", Ejecutar("pdfinfo", null, pdf).Salida);
        }

        [Fact]
        public void RechazaArgumentosFaltantesYArchivoInexistente()
        {
            // Omitting the file argument gives exit code 1 and the usage line. A path that does
            // not exist gives code 2.
            var (codigo, salida) = Ejecutar("mono", null, Gdiprint, "Recibo");
            Assert.Equal(1, codigo);
            Assert.Equal("Uso: gdiprint.exe <NombreImpresora> <ArchivoTexto> [FormatoMm]", salida.Trim());

            (codigo, salida) = Ejecutar("mono", null, Gdiprint, "Recibo", "/no/existe.txt");
            Assert.Equal(2, codigo);
            Assert.Equal("ERROR: Archivo no encontrado: /no/existe.txt", salida.Trim());
        }
    }
}
