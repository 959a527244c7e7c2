/*
 * Display helpers shared by the window: Brazilian number and date formatting, byte sizes, the
 * phone mask, the HTML form of the support report editor and a fluent style setter.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace AutoBackupPlanner.App;

internal static class Formatting
{
    public static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Powers of 1024 with up to two decimals, for example 1536 gives "1,5 KB".
    /// </summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(unit == 0 ? "N0" : "0.##", PtBr) + " " + units[unit];
    }

    /// <summary>
    /// The mask of the PDF footer: 10 or 11 digits become "(11) 98765-4321", anything else stays as
    /// typed.
    /// </summary>
    public static string Phone(string value) => LogPdfExporter.FormatPhone(value);
}

internal static class RichTextHtml
{
    /// <summary>
    /// Writes each paragraph as &lt;p&gt; and each run with its bold, italic, underline,
    /// strike-through, colour and highlight; the text itself is HTML-encoded.
    /// </summary>
    public static string FromDocument(FlowDocument document)
    {
        var html = new StringBuilder();
        foreach (var block in document.Blocks)
        {
            html.Append("<p>");
            if (block is Paragraph paragraph) AppendInlines(html, paragraph.Inlines, paragraph);
            else html.Append(WebUtility.HtmlEncode(new TextRange(block.ContentStart, block.ContentEnd).Text));
            html.Append("</p>");
        }
        return html.ToString();
    }

    private static void AppendInlines(StringBuilder html, InlineCollection inlines, Paragraph paragraph)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    AppendRun(html, run, paragraph);
                    break;
                case LineBreak:
                    html.Append("<br>");
                    break;
                case Span span:
                    AppendInlines(html, span.Inlines, paragraph);
                    break;
            }
        }
    }

    private static void AppendRun(StringBuilder html, Run run, Paragraph paragraph)
    {
        // Decorations and highlight are not inherited, so they are looked up on the run and on the
        // spans around it.
        var decorations = new List<TextDecoration>();
        Brush? highlight = null;
        for (DependencyObject? element = run; element is Inline inline; element = inline.Parent)
        {
            if (inline.TextDecorations is { } own) decorations.AddRange(own);
            highlight ??= inline.Background;
        }

        var styles = new List<string>();
        if (run.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight()) styles.Add("font-weight:bold");
        if (run.FontStyle == FontStyles.Italic) styles.Add("font-style:italic");
        var lines = new List<string>();
        if (decorations.Any(decoration => decoration.Location == TextDecorationLocation.Underline)) lines.Add("underline");
        if (decorations.Any(decoration => decoration.Location == TextDecorationLocation.Strikethrough)) lines.Add("line-through");
        if (lines.Count > 0) styles.Add("text-decoration:" + string.Join(' ', lines));
        if (run.Foreground is SolidColorBrush color && !Equals(run.Foreground, paragraph.Foreground)) styles.Add("color:" + Hex(color.Color));
        if (highlight is SolidColorBrush background) styles.Add("background-color:" + Hex(background.Color));

        var text = WebUtility.HtmlEncode(run.Text);
        html.Append(styles.Count == 0 ? text : $"<span style=\"{string.Join(';', styles)}\">{text}</span>");
    }

    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}

internal static class ElementExtensions
{
    /// <summary>
    /// Links the element's style to a resource key and returns the element, for use inside
    /// initializers.
    /// </summary>
    public static T WithStyle<T>(this T element, string key) where T : FrameworkElement
    {
        element.SetResourceReference(FrameworkElement.StyleProperty, key);
        return element;
    }
}
