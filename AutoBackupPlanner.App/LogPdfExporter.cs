/*
 * Builds an A4 PDF from backup log entries and saves it to a path. Export orders the entries
 * newest first and wraps each one's text with Wrap. It starts a new page through AddPage whenever
 * the next entry would cross the body's bottom limit. When all entries are drawn, it reopens every
 * page once to append the footer, because only then is the page total known. The nested resolver
 * supplies the Windows UI font files that every XFont here depends on.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Fonts;
using AutoBackupPlanner.Core.Models;
using System.IO;

namespace AutoBackupPlanner.App;

/// <summary>
/// Gera o PDF de impressão dos logs com identidade visual, logotipo da landing e quebra manual de páginas.
/// </summary>
internal static class LogPdfExporter
{
    /// <summary>
    /// Printed under the title in every page header.
    /// </summary>
    private const string LandingPageUrl = "https://www.vendor.example/autobackup_planner";

    /// <summary>
    /// Entries may be unsorted and an empty list is allowed. The page body then shows only the
    /// export stamp, and the single page still gets its footer.
    /// </summary>
    public static void Export(string path, IReadOnlyList<BackupLogEntry> entries, byte[] plannerLogo, BackupSupportContact supportContact, byte[]? companyLogo = null)
    {
        // O PDFsharp compila para várias plataformas. A propriedade é estática, por isso
        // é configurada somente uma vez, antes de utilizar qualquer texto ou imagem.
        if (GlobalFontSettings.FontResolver is null)
        {
            // A resolver already set elsewhere is kept, because the check runs before this one is
            // installed.
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
        }

        using var document = new PdfDocument();
        document.Info.Title = "Logs do AutoBackup Planner";
        document.Info.Author = "Planner";

        var titleFont = new XFont("Segoe UI", 15, XFontStyleEx.Bold);
        var eventFont = new XFont("Segoe UI", 9, XFontStyleEx.Bold);
        var bodyFont = new XFont("Segoe UI", 8, XFontStyleEx.Regular);
        var footerFont = new XFont("Segoe UI", 7, XFontStyleEx.Regular);
        const double margin = 28;
        const double lineHeight = 12;
        // The logo streams and images are declared with using so they stay open for the whole
        // method, since every page added in the loop draws the same images.
        using var logoStream = new MemoryStream(plannerLogo, writable: false);
        using var logo = XImage.FromStream(logoStream);
        // A null or zero-length company logo yields no stream and no image, so AddPage leaves the
        // header's right side empty.
        using var companyLogoStream = companyLogo is { Length: > 0 } ? new MemoryStream(companyLogo, writable: false) : null;
        using var companyImage = companyLogoStream is null ? null : XImage.FromStream(companyLogoStream);
        var page = AddPage(document, logo, companyImage, titleFont, bodyFont, margin);
        var graphics = XGraphics.FromPdfPage(page);
        // The header rule sits at margin + 44, so body text starts 14 points below it.
        double y = margin + 58;

        // The export stamp is drawn only on the first page, and the entry count includes every
        // entry.
        graphics.DrawString($"Exportado em {DateTime.Now:dd/MM/yyyy HH:mm:ss} · {entries.Count} registro(s)", bodyFont, XBrushes.DimGray, new XPoint(margin, y));
        y += 22;

        // The body stops 72 points above the bottom margin, while the footer rule sits 64 above
        // it, leaving an 8-point gap. On A4 (842 points tall) this gives 842 - 28 - 72 = 742.
        double bottom = page.Height.Point - margin - 72;
        int index = 0;
        // The index follows the sorted order, so entry 1 is always the newest.
        foreach (var entry in entries.OrderByDescending(entry => entry.TimestampUtc))
        {
            index++;
            var detailLines = new List<string>();
            detailLines.AddRange(Wrap(entry.Message, 92));
            if (!string.IsNullOrWhiteSpace(entry.SourcePath)) detailLines.AddRange(Wrap("Origem: " + entry.SourcePath, 92));
            if (!string.IsNullOrWhiteSpace(entry.DestinationPath)) detailLines.AddRange(Wrap("Destino: " + entry.DestinationPath, 92));
            // The extra line is the bold header line, and 8 points of spacing follow each entry.
            // For example, two detail lines give (2 + 1) * 12 + 8 = 44.
            double entryHeight = (detailLines.Count + 1) * lineHeight + 8;

            // The check runs before drawing, so an entry is never split across pages and moves
            // whole to a fresh page.
            if (y + entryHeight > bottom)
            {
                // The previous page's graphics is disposed before the new page gets its own.
                graphics.Dispose();
                page = AddPage(document, logo, companyImage, titleFont, bodyFont, margin);
                graphics = XGraphics.FromPdfPage(page);
                y = margin + 58;
                bottom = page.Height.Point - margin - 72;
            }

            DrawEntry(graphics, index, entry, detailLines, eventFont, bodyFont, margin, y, lineHeight);
            y += entryHeight;
        }

        // The last body graphics is closed before the footer pass reopens each page.
        graphics.Dispose();

        // O rodapé com os contatos de suporte e a numeração é desenhado por último em todas as páginas,
        // quando o total de páginas já é conhecido.
        for (var pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
        {
            DrawFooter(document.Pages[pageIndex], supportContact, footerFont, margin, pageNumber: pageIndex + 1, pageCount: document.Pages.Count);
        }

        document.Save(path);
    }

    /// <summary>
    /// Cria uma página em tamanho A4 com o logotipo da Planner e a referência visual do AutoBackup Planner.
    /// </summary>
    private static PdfPage AddPage(PdfDocument document, XImage logo, XImage? companyLogo, XFont titleFont, XFont bodyFont, double margin)
    {
        // Each page draws a 28x28 logo at the top-left margin, the title and web line to its
        // right, an optional company logo at the right edge, and a light rule across the page.
        var page = document.AddPage();
        page.Size = PageSize.A4;
        using var graphics = XGraphics.FromPdfPage(page);
        graphics.DrawImage(logo, margin, margin, 28, 28);
        graphics.DrawString("AutoBackup Planner — Logs", titleFont, XBrushes.DarkSlateGray, new XPoint(margin + 36, margin + 16));
        graphics.DrawString(LandingPageUrl, bodyFont, XBrushes.SteelBlue, new XPoint(margin + 36, margin + 30));
        if (companyLogo is not null) DrawFittedImage(graphics, companyLogo, page.Width.Point - margin, margin, 66, 32);
        graphics.DrawLine(XPens.LightGray, margin, margin + 44, page.Width.Point - margin, margin + 44);
        return page;
    }

    private static void DrawFittedImage(XGraphics graphics, XImage image, double right, double top, double maximumWidth, double maximumHeight)
    {
        // The smaller ratio keeps the aspect and fits both limits. A 200x50 image in a 66x32 box
        // scales by 0.33 to 66x16.5 and is centred vertically 7.75 points down, aligned to the
        // right edge.
        var scale = Math.Min(maximumWidth / image.PixelWidth, maximumHeight / image.PixelHeight);
        var width = image.PixelWidth * scale;
        var height = image.PixelHeight * scale;
        graphics.DrawImage(image, right - width, top + (maximumHeight - height) / 2, width, height);
    }

    /// <summary>
    /// Blank contact fields print as a fixed placeholder instead of being left out.
    /// </summary>
    private static void DrawFooter(PdfPage page, BackupSupportContact supportContact, XFont footerFont, double margin, int pageNumber, int pageCount)
    {
        var lines = new List<string>();
        var contactName = string.IsNullOrWhiteSpace(supportContact.Name) ? "Não informado" : supportContact.Name;
        var contactEmail = string.IsNullOrWhiteSpace(supportContact.Email) ? "Não informado" : supportContact.Email;
        var contactCelular = string.IsNullOrWhiteSpace(supportContact.Celular) ? "Não informado" : FormatPhone(supportContact.Celular);
        lines.AddRange(Wrap("Suporte: " + contactName + " | Email: " + contactEmail, 145));
        lines.AddRange(Wrap("Celular: " + contactCelular + " | Atendimento: " + supportContact.GetAvailabilityDescription(), 145));
        // At most four lines are kept. At 9-point spacing starting 12 below the rule, the last
        // baseline lands 39 points down, inside the 64-point band.
        lines = lines.Take(4).ToList();

        // Append draws on top of the body content already on the page rather than replacing it.
        using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        var top = page.Height.Point - margin - 64;
        graphics.DrawLine(XPens.LightGray, margin, top, page.Width.Point - margin, top);
        for (var index = 0; index < lines.Count; index++) graphics.DrawString(lines[index], footerFont, XBrushes.DimGray, new XPoint(margin, top + 12 + index * 9));
        // The page counter sits on the bottom margin line, shifted 55 points left of the right
        // margin.
        graphics.DrawString($"Página {pageNumber} de {pageCount}", footerFont, XBrushes.DimGray, new XPoint(page.Width.Point - margin - 55, page.Height.Point - margin));
    }

    /// <summary>Formata telefones brasileiros de 10 ou 11 dígitos; outros formatos ficam como digitados.</summary>
    internal static string FormatPhone(string value)
    {
        // Only digits are counted, so punctuation and spaces in the input are ignored. "12
        // 3456-7890" has 10 digits and becomes "(12) 3456-7890".
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            10 => $"({digits[..2]}) {digits.Substring(2, 4)}-{digits[6..]}",
            11 => $"({digits[..2]}) {digits.Substring(2, 5)}-{digits[7..]}",
            _ => value
        };
    }

    private static void DrawEntry(XGraphics graphics, int index, BackupLogEntry entry, IReadOnlyList<string> detailLines, XFont headerFont, XFont bodyFont, double margin, double y, double lineHeight)
    {
        var level = entry.Level.ToString().ToUpperInvariant();
        // Stored UTC times are shown in local time, and the level name is upper-cased. The header
        // baseline is one line below y.
        graphics.DrawString($"• {index}. {entry.TimestampUtc.ToLocalTime():dd/MM/yyyy HH:mm:ss}  [{level}]  {entry.Event}", headerFont, XBrushes.DarkSlateGray, new XPoint(margin, y + lineHeight));

        for (var lineIndex = 0; lineIndex < detailLines.Count; lineIndex++)
        {
            // Detail line i sits at y + lineHeight * (i + 2), indented 14 points under its header.
            graphics.DrawString(detailLines[lineIndex], bodyFont, XBrushes.Black, new XPoint(margin + 14, y + lineHeight * (lineIndex + 2)));
        }
    }

    /// <summary>
    /// The wrap is greedy and counts characters rather than measuring text width. Blank input
    /// returns one empty line, so an entry always reserves at least one detail line.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string? value, int maximumCharacters)
    {
        if (string.IsNullOrWhiteSpace(value)) return [string.Empty];
        // A null separator array splits on any whitespace, so runs of spaces and line breaks
        // collapse to single spaces.
        var words = value.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = string.Empty;

        foreach (var originalWord in words)
        {
            var remainingWord = originalWord;
            // Words longer than the limit are cut into full-length slices, and any pending line is
            // flushed first. With a limit of 10, "abcdefghijklmno xy" gives "abcdefghij", then
            // "klmno xy".
            while (remainingWord.Length > maximumCharacters)
            {
                if (current.Length > 0)
                {
                    lines.Add(current);
                    current = string.Empty;
                }

                lines.Add(remainingWord[..maximumCharacters]);
                remainingWord = remainingWord[maximumCharacters..];
            }

            // The +1 accounts for the joining space.
            if (current.Length > 0 && current.Length + remainingWord.Length + 1 > maximumCharacters)
            {
                lines.Add(current);
                current = string.Empty;
            }

            current = current.Length == 0 ? remainingWord : current + " " + remainingWord;
        }

        if (current.Length > 0) lines.Add(current);
        return lines;
    }

    private sealed class WindowsFontResolver : IFontResolver
    {
        private const string Regular = "SegoeUI-Regular";
        private const string Bold = "SegoeUI-Bold";
        private const string Italic = "SegoeUI-Italic";
        private const string BoldItalic = "SegoeUI-BoldItalic";

        /// <summary>
        /// The family name is ignored, so any requested family maps to one of these four faces
        /// chosen by weight and style.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var faceName = isBold
                ? isItalic ? BoldItalic : Bold
                : isItalic ? Italic : Regular;
            return new FontResolverInfo(faceName);
        }

        public byte[] GetFont(string faceName)
        {
            // An unknown face name throws instead of falling back to another face.
            var fileName = faceName switch
            {
                Regular => "segoeui.ttf",
                Bold => "segoeuib.ttf",
                Italic => "segoeuii.ttf",
                BoldItalic => "segoeuiz.ttf",
                _ => throw new InvalidOperationException("Face de fonte desconhecida: " + faceName)
            };

            // Fonts are read from the Windows fonts folder, and a missing file throws before any
            // drawing.
            var fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", fileName);
            if (!File.Exists(fontPath)) throw new FileNotFoundException("A fonte Segoe UI não está instalada no Windows.", fontPath);
            return File.ReadAllBytes(fontPath);
        }
    }
}
