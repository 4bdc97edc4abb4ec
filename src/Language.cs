/*
 * Loads the language catalog and styling data from the data folder beside the executable and
 * applies them to a Sci editor. The constructor reads the JSON list, drops three entries, ensures
 * a markdown entry, and keeps the two XML documents for later lookups. Detect maps a file path to
 * a language name, which Apply then uses to pick the lexer, copy colors, font styles and keyword
 * lists from the XML, set fold and lexer properties, and style the start of the document.
 */
using System.Text.Json;
using System.Xml.Linq;

namespace LitePad;

internal record Language(string Name, string Display, string Lexer);

internal sealed class Languages
{
    public List<Language> Items { get; }
    private readonly XDocument styles;
    private readonly XDocument words;

    public Languages()
    {
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        Items = JsonSerializer.Deserialize<List<Language>>(File.ReadAllText(Path.Combine(data, "languages.json")))!;
        // Once these entries are removed, Apply never finds them by name and falls back to the
        // first item.
        Items.RemoveAll(x => x.Name is "searchResult" or "user" or "external");
        if (!Items.Any(x => x.Name == "markdown")) Items.Add(new("markdown", "Markdown", "markdown"));
        styles = XDocument.Load(Path.Combine(data, "stylers.xml"));
        words = XDocument.Load(Path.Combine(data, "langs.xml"));
    }

    public string Detect(string? path)
    {
        if (path is null) return "normal";
        var ext = Path.GetExtension(path).TrimStart('.');
        var file = Path.GetFileName(path);
        if (new[] { "md", "markdown", "mdown", "mkd" }.Contains(ext.ToLowerInvariant())) return "markdown";
        if (file.Equals("Dockerfile", StringComparison.OrdinalIgnoreCase)) return "dockerfile";
        if (file.Equals("CMakeLists.txt", StringComparison.OrdinalIgnoreCase)) return "cmake";
        // Takes the first langs.xml Language whose space-separated ext list contains the
        // extension, ignoring case; a path with no extension never matches and yields "normal".
        var name = (string?)words.Descendants("Language").FirstOrDefault(x =>
            ((string?)x.Attribute("ext") ?? "").Split(' ').Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase) && ext != "")
        )?.Attribute("name") ?? "normal";
        return name == "javascript" ? "javascript.js" : name;
    }

    public void Apply(Sci sci, string name)
    {
        // An unknown name falls back to the first catalog entry, but the XML lookups below still
        // use the requested name.
        var lang = Items.FirstOrDefault(x => x.Name == name) ?? Items[0];
        sci.ConfigureFolding(false);
        // Large documents get the null lexer and return right after the styles are cleared, so
        // they have no keywords, colors or folding; folding was already switched off just above.
        sci.Call(Sci.SCI_SETILEXER, 0, Sci.CreateLexer(sci.Large ? "null" : lang.Lexer));
        sci.Call(Sci.SCI_STYLECLEARALL, 0, 0);
        if (sci.Large) return;
        var style = styles.Descendants("LexerType").FirstOrDefault(x => (string?)x.Attribute("name") == name);
        var langs = words.Descendants("Language").FirstOrDefault(x => (string?)x.Attribute("name") == name);
        // All nine keyword sets are cleared first so lists from the previously applied language do
        // not linger.
        for (var i = 0; i < 9; i++) sci.Str(Sci.SCI_SETKEYWORDS, "", i);
        string[] classes = { "instre1", "instre2", "type1", "type2", "type3", "type4", "type5", "type6", "type7" };
        if (style is not null)
            foreach (var item in style.Elements("WordsStyle"))
            {
                if (!int.TryParse((string?)item.Attribute("styleID"), out var id)) continue;
                foreach (var (attr, msg) in new[] { ("fgColor", 2051), ("bgColor", 2052) })
                {
                    var value = (string?)item.Attribute(attr);
                    if (value is not null && int.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out var color))
                        sci.Call(msg, id, color >> 16 & 255 | color & 65280 | (color & 255) << 16);
                }
                // Bit 0 of fontStyle sets bold and bit 1 sets italic; 3 gives both, and a missing
                // attribute clears both.
                var font = (int?)item.Attribute("fontStyle") ?? 0;
                sci.Call(Sci.SCI_STYLESETBOLD, id, font & 1);
                sci.Call(Sci.SCI_STYLESETITALIC, id, font >> 1 & 1);
                var kwClass = (string?)item.Attribute("keywordClass");
                var kw = Array.IndexOf(classes, kwClass);
                // For the cpp lexer only four classes map, in a different order, and all others
                // are skipped; hypertext remaps two classes and keeps the default index for the
                // rest.
                if (lang.Lexer == "cpp") kw = kwClass switch { "instre1" => 0, "type1" => 1, "type2" => 2, "instre2" => 3, _ => -1 };
                if (lang.Lexer == "hypertext") kw = kwClass switch { "instre1" => 0, "instre2" => 5, _ => kw };
                // All Keywords elements with the matching name are joined with spaces; without a
                // langs.xml entry the set is left empty.
                if (kw >= 0) sci.Str(Sci.SCI_SETKEYWORDS, string.Join(" ",
                    langs?.Elements("Keywords").Where(x => (string?)x.Attribute("name") == kwClass).Select(x => x.Value) ?? []), kw);
            }
        sci.Property("fold", "1"); sci.Property("fold.compact", "0"); sci.Property("fold.html", "1");
        sci.Property("fold.html.preprocessor", "1"); sci.Property("fold.hypertext.comment", "1");
        sci.Property("fold.xml.at.tag.open", "1"); sci.Property("fold.comment", "1");
        sci.Property("fold.cpp.comment.explicit", "0"); sci.Property("fold.preprocessor", "1");
        sci.Property("lexer.json.allow.comments", name == "json5" ? "1" : "0");
        sci.Property("lexer.cpp.track.preprocessor", "0");
        // Folding is switched back on only after the fold properties are set, and stays off for
        // the null and markdown lexers.
        sci.ConfigureFolding(lang.Lexer is not ("null" or "markdown"));
        if (name == "markdown")
        {
            // These fixed colors for markdown style numbers come after the XML styling, so they
            // override it.
            for (var i = 6; i <= 11; i++) { sci.Call(Sci.SCI_STYLESETFORE, i, System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(0, 115, 105))); sci.Call(Sci.SCI_STYLESETBOLD, i, 1); }
            foreach (var id in new[] { 2, 3 }) sci.Call(Sci.SCI_STYLESETBOLD, id, 1);
            foreach (var id in new[] { 4, 5 }) sci.Call(Sci.SCI_STYLESETITALIC, id, 1);
            sci.Call(Sci.SCI_STYLESETFORE, 18, System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(0, 110, 170)));
            foreach (var id in new[] { 19, 20, 21 }) sci.Call(Sci.SCI_STYLESETFORE, id, System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(150, 70, 25)));
        }
        // Only the range from 0 to the smaller of the length and 64 KiB is styled here.
        sci.Call(Sci.SCI_COLOURISE, 0, Math.Min(sci.Length, 64 * 1024));
    }
}
