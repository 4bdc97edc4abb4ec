/*
 * Builds a standalone HTML page for a preview pane. Kind picks the preview type from the language
 * or the file extension. Render passes HTML through untouched, or wraps Markdown output or an SVG
 * image in a styled page. Both methods share only the immutable pipeline and stylesheet.
 */
using Markdig;
namespace LitePad;
internal static class PreviewRenderer
{public const long MaximumBytes=4L*1024*1024;
/// <summary>
/// Built once and reused by every Markdown render; adds tables, task-list checkboxes, bare-URL
/// links, extra emphasis, footnotes and heading ids.
/// </summary>
static readonly MarkdownPipeline pipeline=new MarkdownPipelineBuilder().UsePipeTables().UseTaskLists().UseAutoLinks().UseEmphasisExtras().UseFootnotes().UseAutoIdentifiers().Build();
/// <summary>
/// Embedded in every wrapped page; block display with overflow lets wide tables scroll inside the
/// page instead of widening it.
/// </summary>
const string Styles=":root { color-scheme: light; font: 16px/1.75 'Segoe UI','Malgun Gothic',sans-serif; color: #253342; background: #fff; }\n"+
"* { box-sizing: border-box; } body { margin: 0; } .markdown-body { max-width: 940px; margin: auto; padding: 32px 42px 72px; overflow-wrap: anywhere; }\n"+
"h1,h2,h3,h4,h5,h6 { line-height: 1.35; font-weight: 650; margin: 1.4em 0 .6em; color: #172b3a; } h1 { font-size: 2em; border-bottom: 1px solid #dce5e8; padding-bottom: .35em; margin-top: 0; }\n"+
"h2 { font-size: 1.5em; border-bottom: 1px solid #e4eaed; padding-bottom: .3em; } p,ul,ol { margin: .85em 0; } li+li { margin-top: .2em; }\n"+
"a { color: #007f73; text-decoration: none; } a:hover { text-decoration: underline; } img { max-width: 100%; height: auto; }\n"+
"pre,code { font-family: Consolas,'D2Coding',monospace; font-size: .9em; } code { background: #f0f4f5; border-radius: 4px; padding: .15em .35em; }\n"+
"pre { padding: 18px 20px; background: #f4f7f8; border: 1px solid #e1e8ea; border-radius: 7px; overflow: auto; line-height: 1.6; } pre code { font-size: 1em; padding: 0; background: none; }\n"+
"table { display: block; max-width: 100%; overflow-x: auto; border-collapse: collapse; margin: 1.2em 0; } th,td { border: 1px solid #dce4e6; padding: 8px 14px; text-align: left; } th { background: #eef5f3; } tr:nth-child(even) { background: #f9fbfa; }\n"+
"blockquote { margin: 1em 0; padding: .1em 1.1em; color: #5c6f7a; border-left: 4px solid #80b8ae; background: #f6faf9; } hr { border: 0; border-top: 1px solid #dce4e6; margin: 2em 0; }\n"+
"input[type=checkbox] { accent-color: #008677; margin-right: .45em; } .task-list-item { list-style: none; } .svg-preview { display: grid; place-items: center; min-height: 360px; }\n"+
"@media(max-width:600px) { .markdown-body { padding: 22px 24px 50px; } }";
/// <summary>
/// The language argument wins over the extension, so a .txt file with language html previews as
/// HTML. Otherwise the extension is lowercased, so notes.MD gives Markdown; a null path counts as
/// empty and yields None.
/// </summary>
public static PreviewKind Kind(string path,string? language)=>language=="markdown"?PreviewKind.Markdown:language=="html"?PreviewKind.Html:Path.GetExtension(path??"").ToLowerInvariant() switch{".md" or ".markdown" or ".mdown" or ".mkd"=>PreviewKind.Markdown,".xhtml" or ".htm" or ".html"=>PreviewKind.Html,".svg"=>PreviewKind.Svg,_=>PreviewKind.None};
/// <summary>
/// HTML comes back as given, without stylesheet or title. SVG is UTF-8 encoded and embedded in
/// base64 as an img data URI, so it displays as an image rather than as page markup. Every other
/// kind, None included, goes through Markdown. The title is HTML-encoded.
/// </summary>
public static string Render(string text,PreviewKind kind,string title){if(kind==PreviewKind.Html)return text;string body=kind==PreviewKind.Svg?"<div class=\"svg-preview\"><img alt=\"SVG 미리보기\" src=\"data:image/svg+xml;base64,"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text))+"\"></div>":Markdown.ToHtml(text,pipeline);return "<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>"+System.Net.WebUtility.HtmlEncode(title)+"</title><style>"+Styles+"</style></head><body><main class=\"markdown-body\">"+body+"</main></body></html>";}
}
