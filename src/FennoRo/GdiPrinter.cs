/*
 * Prints a text file to a named printer as one page of bold monospaced lines sized for 58 mm or 80
 * mm receipt paper. Main checks the arguments, decodes the file, picks a paper size by name from
 * the printer's list, then prints through a PrintPage handler. That handler shares the lines
 * array, the font and the currentLine counter with Main. Each failing stage prints a message and
 * returns its own exit code: 1, 2, 3 or 4, with 0 on success.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;

namespace FennoRo
{
    public class GdiPrinter
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Uso: gdiprint.exe <NombreImpresora> <ArchivoTexto> [FormatoMm]");
                return 1;
            }

            string printerName = args[0];
            string textFilePath = args[1];
            int paperSizeMm = 58;
            if (args.Length >= 3)
            {
                // A non-numeric argument makes TryParse set the value to 0, which the next check
                // turns back into 58.
                int.TryParse(args[2], out paperSizeMm);
            }
            if (paperSizeMm <= 0) paperSizeMm = 58;

            if (!File.Exists(textFilePath))
            {
                Console.WriteLine("ERROR: Archivo no encontrado: " + textFilePath);
                return 2;
            }

            try
            {
                byte[] fileBytes = File.ReadAllBytes(textFilePath);
                string content = "";
                try
                {
                    // Strict UTF-8 throws on invalid byte sequences, so such files are decoded
                    // with the system's default code page instead.
                    var strict = new System.Text.UTF8Encoding(false, true);
                    content = strict.GetString(fileBytes);
                }
                catch
                {
                    content = System.Text.Encoding.Default.GetString(fileBytes);
                }
                // Turning CRLF and lone CR into LF lets one split give one entry per line; a
                // trailing newline leaves an empty last entry.
                content = content.Replace("\r\n", "\n").Replace("\r", "\n");
                string[] lines = content.Split('\n');

                PrintDocument printDoc = new PrintDocument();
                printDoc.PrinterSettings.PrinterName = printerName;

                if (!printDoc.PrinterSettings.IsValid)
                {
                    Console.WriteLine("ERROR: Impresora no valida: " + printerName);
                    return 3;
                }

                // Set margins to 0
                printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                printDoc.OriginAtMargins = false;

                PaperSize foundSize = null;
                // Every width below 80 is treated as 58 mm, so 76 searches for names containing
                // "58".
                string sizeKeyword = paperSizeMm >= 80 ? "80" : "58";
                
                // The last matching name wins unless a match also names a roll-type size, which
                // stops the search; with no match the printer's default paper stays.
                foreach (PaperSize size in printDoc.PrinterSettings.PaperSizes)
                {
                    if (size.PaperName.IndexOf(sizeKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foundSize = size;
                        // Priorizar tiras de recibo genericas:
                        if (size.PaperName.IndexOf("3276", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            size.PaperName.IndexOf("297", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            size.PaperName.IndexOf("roll", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            break;
                        }
                    }
                }

                if (foundSize != null)
                {
                    printDoc.DefaultPageSettings.PaperSize = foundSize;
                }
                Font font = new Font("Consolas", paperSizeMm >= 80 ? 10 : 8, FontStyle.Bold);
                int currentLine = 0;

                printDoc.PrintPage += delegate(object sender, PrintPageEventArgs ev)
                {
                    ev.Graphics.PageUnit = GraphicsUnit.Pixel;
                    float lineHeight = font.GetHeight(ev.Graphics);
                    // In pixel units a height of 14.2 gives 15 + 5 = 20, so lines land at y 4, 24,
                    // 44.
                    float lineSpacing = (float)Math.Ceiling(lineHeight) + 5;
                    
                    using (Brush brush = new SolidBrush(Color.Black))
                    {
                        StringFormat format = new StringFormat(StringFormat.GenericTypographic);
                        // Evitar cortar lineas
                        format.FormatFlags |= StringFormatFlags.NoWrap;

                        float y = 4; 
                        float x = 2;
                        while (currentLine < lines.Length)
                        {
                            string text = lines[currentLine];
                            // Reemplazar tab para evitar detenciones al alinear
                            text = text.Replace("\t", "    ");
                            // Empty lines are not drawn but still advance y, so they remain as
                            // blank space.
                            if (!string.IsNullOrEmpty(text))
                            {
                                ev.Graphics.DrawString(text, font, brush, x, y, format);
                            }
                            y += lineSpacing;
                            currentLine++;
                        }
                    }
                    // All remaining lines are drawn in this single call, so the job is always one
                    // page.
                    ev.HasMorePages = false;
                };

                printDoc.Print();
                Console.WriteLine("OK");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return 4;
            }
        }
    }
}
