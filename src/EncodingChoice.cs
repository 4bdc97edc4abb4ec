/*
 * Pairs a display name with a code page and BOM flag. From these it builds an encoding that throws
 * on invalid bytes or unencodable characters rather than substituting replacement characters.
 * Detection carries a binary flag, the chosen encoding and a byte count to skip.
 */
using System.Text.Json.Serialization;

namespace LitePad;

internal record EncodingChoice(string Name, int CodePage, bool Bom = false)
{
    /// <summary>
    /// Each read builds a new encoding instance. JsonIgnore keeps it out of serialized data, so
    /// only the name, code page and BOM flag round-trip.
    /// </summary>
    [JsonIgnore]
    public System.Text.Encoding Strict => CodePage == 28604 ? new CelticEncoding()
        : CodePage == 65001 ? new System.Text.UTF8Encoding(Bom, true)
        : CodePage == 1200 ? new System.Text.UnicodeEncoding(false, Bom, true)
        : CodePage == 1201 ? new System.Text.UnicodeEncoding(true, Bom, true)
        : CodePage == 12000 ? new System.Text.UTF32Encoding(false, Bom, true)
        : CodePage == 12001 ? new System.Text.UTF32Encoding(true, Bom, true)
        : System.Text.Encoding.GetEncoding(CodePage, System.Text.EncoderFallback.ExceptionFallback,
            System.Text.DecoderFallback.ExceptionFallback);
    public static EncodingChoice Default => FileTypes.Utf8;
    public override string ToString() => Name;
}
internal record Detection(bool Binary, EncodingChoice Encoding, int Skip);
