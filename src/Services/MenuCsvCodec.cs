/*
 * Turns menu CSV text into a JsonArray of product objects. Parse checks the size, strips a
 * byte-order mark and takes the separator from the header line via DetectSeparator. ReadRows then
 * splits the text into fields, honouring quotes. Header names map case-insensitively to column
 * indexes, and each non-blank data row becomes one object with a fresh id, the name, two platform
 * prices and the cost fields. Every product in one import shares the same observedAt stamp. At
 * most 500 products are accepted, checked both while reading rows and while building products.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
namespace SelsaLin.Services;
public static class MenuCsvCodec
{
    /// <summary>
    /// The template uses semicolons, and DetectSeparator picks ';' when the counts tie, so this
    /// header is always split on semicolons.
    /// </summary>
    public const string Template = "name;yemeksepeti;trendyol;foodCost;packagingCost;giftCost;laborCost;otherCost;wastePercent\n";
    internal static readonly string[] CostFields = ["foodCost", "packagingCost", "giftCost", "laborCost", "otherCost", "wastePercent"];
    public static JsonArray Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new FormatException("CSV is empty. Use the template with a name column.");
        if (text.Length > 2_097_152) throw new FormatException("CSV is too large. Import up to 500 products at a time.");
        text = text.TrimStart('\uFEFF');
        // Only the first line outside quotes decides the separator for the whole file.
        char separator = DetectSeparator(text);
        var rows = ReadRows(text, separator);
        if (rows.Count == 0) throw new FormatException("CSV has no header row.");
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rows[0].Count; i++)
        {
            var key = rows[0][i].Trim();
            // Blank header cells are skipped, so their columns can never be read. Names differing
            // only in case, such as "Name" and "name", count as duplicates.
            if (key.Length > 0 && !columns.TryAdd(key, i)) throw new FormatException($"Duplicate CSV column: {key}.");
        }
        if (!columns.ContainsKey("name")) throw new FormatException("CSV must contain a name column. Use the supplied template.");
        var products = new JsonArray();
        // Round-trip "O" format in UTC, taken once so that all rows carry the same time.
        var observed = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        for (var rowIndex = 1; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            // A missing column or a row shorter than the header gives an empty string, which
            // Number turns into 0.
            string Field(string key) => columns.TryGetValue(key, out var index) && index < row.Count ? row[index].Trim() : "";
            double Number(string key)
            {
                var raw = Field(key);
                if (raw.Length == 0) return 0;
                // A comma becomes a dot, so "12,5" reads as 12.5 and "1e3" as 1000. "1.234,5"
                // becomes "1.234.5" and fails. A leading minus parses but is then rejected by the
                // range check.
                if (!double.TryParse(raw.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value < 0 || value > 1_000_000_000)
                    throw new FormatException($"CSV row {rowIndex + 1}, {key}: enter a finite non-negative number.");
                return value;
            }
            // Whitespace-only rows are skipped before the limit check, so they never count as
            // products.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // This check runs before adding, so the 501st product raises the error.
            if (products.Count >= 500) throw new FormatException("CSV may contain at most 500 products.");
            // Rows with fewer fields than the header are allowed; their missing fields read as
            // empty.
            if (row.Count > rows[0].Count) throw new FormatException($"CSV row {rowIndex + 1} has too many fields. Quote values containing the separator.");
            var name = Field("name");
            if (name.Length == 0) throw new FormatException($"CSV row {rowIndex + 1} needs a product name.");
            var product = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["name"] = name,
                ["prices"] = new JsonObject { ["yemeksepeti"] = Number("yemeksepeti"), ["trendyol"] = Number("trendyol") },
                ["source"] = "manual",
                ["observedAt"] = observed
            };
            // wastePercent goes through the same 0 to 1,000,000,000 check as the money fields.
            foreach (var key in CostFields) product[key] = Number(key);
            products.Add(product);
        }
        return products;
    }
    /// <summary>
    /// Counts commas and semicolons outside quotes up to the first line break. With "name,price;x"
    /// both counts are 1, so ';' wins. A doubled quote inside a quoted part is skipped as an
    /// escape.
    /// </summary>
    static char DetectSeparator(string text)
    {
        var quoted = false;
        var commas = 0;
        var semicolons = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"')
            {
                if (quoted && i + 1 < text.Length && text[i + 1] == '"') i++;
                else quoted = !quoted;
            }
            else if (!quoted)
            {
                if (c is '\n' or '\r') break;
                if (c == ',') commas++;
                if (c == ';') semicolons++;
            }
        }
        return semicolons >= commas ? ';' : ',';
    }
    /// <summary>
    /// Character state machine. quoted means the reader is inside quotes. afterQuote means a
    /// closing quote was seen, so only whitespace may follow before the next separator or line end.
    /// pending records that a field has started, so a final unterminated line is still flushed.
    /// </summary>
    static List<List<string>> ReadRows(string text, char separator)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var value = new System.Text.StringBuilder();
        var quoted = false;
        var afterQuote = false;
        var pending = false;
        void EndField()
        {
            row.Add(value.ToString());
            value.Clear();
            afterQuote = false;
            pending = false;
        }
        void EndRow()
        {
            EndField();
            if (row.Any(x => !string.IsNullOrWhiteSpace(x)))
            {
                rows.Add(row);
                // 501 rows allows the header plus 500 products.
                if (rows.Count > 501) throw new FormatException("CSV may contain at most 500 products.");
            }
            row = [];
        }
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; }
                    else { quoted = false; afterQuote = true; }
                }
                else value.Append(c);
                // Separators and line breaks inside quotes are kept as part of the value.
                pending = true;
                continue;
            }
            if (c == separator) { EndField(); pending = true; continue; }
            // CRLF counts as one break, and a lone CR also ends the row.
            if (c is '\n' or '\r') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; EndRow(); continue; }
            if (afterQuote)
            {
                if (!char.IsWhiteSpace(c)) throw new FormatException("Unexpected text after a quoted CSV field. Check the separator and quotes.");
                continue;
            }
            if (c == '"')
            {
                // A quote that follows only whitespace opens a quoted field and drops that
                // whitespace. After any other text it is an error.
                if (value.ToString().Any(ch => !char.IsWhiteSpace(ch))) throw new FormatException("Quote an entire CSV field and escape inner quotes as two quotes.");
                value.Clear(); quoted = true; pending = true;
            }
            else { value.Append(c); pending = true; }
        }
        if (quoted) throw new FormatException("CSV has an unfinished quoted field.");
        // Flushes the last row when the text has no final line break. Because pending is set after
        // a separator, "a;" yields two fields.
        if (pending || row.Count > 0 || value.Length > 0 || afterQuote) EndRow();
        return rows;
    }
}
