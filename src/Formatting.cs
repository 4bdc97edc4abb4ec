/*
 * Reformats JSON, XML, HTML or SQL text and returns it with every line break converted to the
 * requested end-of-line string. Format picks the formatter by language name and throws
 * InvalidOperationException for any other name. JSON and XML are parsed and rewritten with
 * indentation. HTML and SQL are cut into pieces by a regular expression or a hand-written
 * tokenizer and laid out again with a depth counter. The SQL layout re-tokenizes its own output
 * and throws FormatException if the tokens differ.
 */
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace LitePad;

internal static class Formatting
{
    /// <summary>
    /// Tag names that get their own line in HTML output; void tags such as br are listed here too,
    /// so they also break lines.
    /// </summary>
    private static readonly HashSet<string> Blocks = new(
        "html head body div section article main nav header footer aside ul ol li table thead tbody tfoot tr td th form fieldset p h1 h2 h3 h4 h5 h6 dl dt dd figure figcaption script style pre textarea title meta link hr br input img"
            .Split(' '), StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> VoidTags = new(
        "area base br col embed hr img input link meta param source track wbr".Split(' '), StringComparer.OrdinalIgnoreCase);

    public static string Format(string input, string language, string eol)
    {
        string result = language switch
        {
            // A deserialized element owns its data, so no parsed document is left holding pooled buffers.
            "json" => JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement>(input), new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }),
            "xml" => Xml(input),
            "html" => Html(input),
            "sql" => Sql(input),
            _ => throw new InvalidOperationException("정렬은 HTML, XML, JSON, SQL에서 지원됩니다. 언어 메뉴에서 문서 종류를 선택해 주세요.")
        };
        // A trailing line break of the input is kept, so formatting selected whole lines does not
        // join the last of them to the line after the selection.
        if (input is [.., '\n' or '\r'] && result is not [.., '\n']) result += "\n";
        // CRLF is replaced first so it becomes one break rather than two: "a\r\nb\rc" becomes
        // "a\nb\nc", and with eol "\r\n" it ends as "a\r\nb\r\nc".
        return result.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", eol);
    }

    private static string Xml(string input)
    {
        // A document that contains a DTD is rejected with an exception instead of being processed.
        using var reader = XmlReader.Create(new StringReader(input), new XmlReaderSettings
        { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var document = XDocument.Load(reader);
        var builder = new StringBuilder();
        using (var writer = XmlWriter.Create(builder, new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            OmitXmlDeclaration = document.Declaration is null,
            NewLineChars = "\n"
        }))
        {
            document.Save(writer);
        }
        var output = builder.ToString();
        // The writer emits its own declaration, which names utf-16 when writing to a
        // StringBuilder, so that first declaration is replaced with the input's original one.
        return document.Declaration is null ? output : Regex.Replace(output, @"^<\?xml[^?]*\?>", document.Declaration.ToString());
    }

    public static string Html(string input)
    {
        // Pieces are comments, whole script, style, pre and textarea elements with their content,
        // tags whose quoted attribute values may hold '>', text runs, and a lone '<'. Raw elements
        // kept as one piece keep their content untouched.
        var pieces = Regex.Matches(input, @"<!--[\s\S]*?-->|<(script|style|pre|textarea)\b[^>]*>[\s\S]*?</\1\s*>|<(?:(?:""[^""]*"")|(?:'[^']*')|[^'"">])*>|[^<]+|<",
            RegexOptions.IgnoreCase, TimeSpan.FromSeconds(3)).Select(x => x.Value).ToArray();
        bool Boundary(string value)
        {
            var match = Regex.Match(value, @"^</?\s*([\w:-]+)");
            return match.Success && Blocks.Contains(match.Groups[1].Value);
        }

        var output = new StringBuilder();
        int depth = 0;
        bool lineStart = true;
        // Trailing spaces are dropped and one break is added unless the output is empty or already
        // ends in one, so repeated calls leave a single break.
        void NewLine()
        {
            while (output.Length > 0 && output[^1] == ' ') output.Length--;
            if (output.Length > 0 && output[^1] != '\n') output.Append('\n');
            lineStart = true;
        }
        void Add(string value)
        {
            if (lineStart) output.Append(' ', Math.Max(0, depth) * 2);
            output.Append(value);
            lineStart = false;
        }

        for (int index = 0; index < pieces.Length; index++)
        {
            var piece = pieces[index];
            // Whitespace is kept only between two non-block pieces, as in "<b>x</b> <i>y</i>", and
            // is dropped at the start and end.
            if (string.IsNullOrWhiteSpace(piece))
            {
                // Preserve a tag boundary, not arbitrary text between inline elements.
                if (index > 0 && index + 1 < pieces.Length && !Boundary(pieces[index - 1]) && !Boundary(pieces[index + 1]))
                    Add(piece);
                continue;
            }
            if (!piece.StartsWith('<') || piece == "<") { Add(piece); continue; }

            var name = Regex.Match(piece, @"^</?\s*([\w:-]+)").Groups[1].Value;
            bool closing = piece.StartsWith("</");
            bool raw = Regex.IsMatch(piece, @"^<(script|style|pre|textarea)\b", RegexOptions.IgnoreCase);
            bool block = Blocks.Contains(name) || piece.StartsWith("<!");
            bool void_ = VoidTags.Contains(name) || piece.EndsWith("/>") || piece.StartsWith("<!");
            // Depth drops before a closing tag is written, so the tag lines up with its opening
            // tag; stray closers cannot push it below zero.
            if (closing) depth = Math.Max(0, depth - 1);
            if (block) NewLine();
            Add(piece);
            if (!closing && !void_ && !raw) depth++;
            // For "<ul><li>a</li></ul>" the lines are "<ul>", "  <li>a", "  </li>" and "</ul>": a
            // block opening is followed by a break only when the next piece is a tag, and a
            // closing one always is.
            if (block && (closing || void_ || raw ||
                (index + 1 < pieces.Length && pieces[index + 1].TrimStart().StartsWith('<'))))
                NewLine();
        }
        return output.ToString().TrimEnd();
    }

    /// <summary>
    /// Tokens are exact substrings of the input with the whitespace between them skipped, so
    /// comments and quoted text keep their spelling; an unclosed comment or string throws
    /// FormatException.
    /// </summary>
    public static List<string> SqlTokens(string input)
    {
        var tokens = new List<string>();
        int p = 0;
        while (p < input.Length)
        {
            if (char.IsWhiteSpace(input[p])) { p++; continue; }
            int start = p;
            char c = input[p++];
            // A B, E, N or X directly before a quote starts a prefixed string, so N'abc' is one
            // token.
            if ("BbEeNnXx".Contains(c) && p < input.Length && input[p] == '\'') c = input[p++];
            if (c == '-' && p < input.Length && input[p] == '-')
            {
                while (p < input.Length && input[p] is not '\n' and not '\r') p++;
            }
            else if (c == '/' && p < input.Length && input[p] == '*')
            {
                p++;
                int depth = 1;
                while (p < input.Length && depth > 0)
                {
                    if (p + 1 < input.Length && input[p] == '/' && input[p + 1] == '*') { depth++; p += 2; }
                    else if (p + 1 < input.Length && input[p] == '*' && input[p + 1] == '/') { depth--; p += 2; }
                    else p++;
                }
                if (depth != 0) throw new FormatException("닫히지 않은 SQL 주석입니다.");
            }
            else if (c is '\'' or '"' or '[' or '`')
            {
                char close = c == '[' ? ']' : c;
                bool closed = false;
                while (p < input.Length)
                    if (input[p++] == close) { if (p < input.Length && input[p] == close) p++; else { closed = true; break; } }
                if (!closed) throw new FormatException("닫히지 않은 SQL 문자열입니다.");
            }
            else if (c == '$' && Regex.Match(input[start..], @"^\$[A-Za-z_0-9]*\$") is { Success: true } tag)
            {
                var marker = tag.Value;
                int endMarker = input.IndexOf(marker, start + marker.Length, StringComparison.Ordinal);
                if (endMarker < 0) throw new FormatException("닫히지 않은 dollar 문자열입니다.");
                p = endMarker + marker.Length;
            }
            else if (char.IsLetterOrDigit(c) || c is '#' or '$' or '@' or '_') while (p < input.Length && (char.IsLetterOrDigit(input[p]) || input[p] is '#' or '$' or '@' or '_')) p++;
            else if (p < input.Length && new[] { "<=", ">=", "<>", "!=", "||", "::", "->", "=>", "!<", "!>" }.Contains(input.Substring(start, 2))) p++;
            tokens.Add(input[start..p]);
        }
        return tokens;
    }

    public static string Sql(string input)
    {
        var tokens = SqlTokens(input);
        var output = new StringBuilder();
        int depth = 0;
        string? previous = null;
        bool lineStart = true;
        void NewLine()
        {
            while (output.Length > 0 && output[^1] == ' ') output.Length--;
            if (output.Length > 0 && output[^1] != '\n') output.Append('\n');
            lineStart = true;
        }
        var clauses = new HashSet<string>("SELECT FROM WHERE JOIN LEFT RIGHT INNER OUTER FULL CROSS ON GROUP ORDER HAVING UNION EXCEPT INTERSECT LIMIT OFFSET FETCH WITH INSERT UPDATE DELETE VALUES SET RETURNING WHEN ELSE END BEGIN DECLARE".Split(' '));
        foreach (var token in tokens)
        {
            string upper = token.ToUpperInvariant();
            if (token == ")") depth = Math.Max(0, depth - 1);
            if (clauses.Contains(upper)) NewLine();
            if (lineStart) { output.Append(' ', depth * 2); lineStart = false; }
            else if (token is not ("," or ";" or ")" or ".") && previous is not "(" and not ".") output.Append(' ');
            output.Append(token);
            if (token == "(") depth++;
            // A break after a line comment is needed, or the next token would be read as part of
            // the comment. For "select a,b from t" the lines are "select a,", "b" and "from t".
            if (token is "," or ";" || token.StartsWith("--")) NewLine();
            previous = token;
        }
        var result = output.ToString().TrimEnd();
        // Re-tokenizing the output must give the same tokens, which catches a layout that merged
        // or split any of them.
        if (!SqlTokens(result).SequenceEqual(tokens)) throw new FormatException("SQL 토큰 보존 검사에 실패했습니다.");
        return result;
    }
}
