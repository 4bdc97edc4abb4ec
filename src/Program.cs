/*
 * Sets up the process and then either runs a self-test chosen by a command-line flag or starts the
 * editor. For a normal start it picks a profile folder and takes an exclusive lock on a file
 * inside it. A second instance using the same profile gets a message and exits with 1, while the
 * first runs MainForm with the remaining arguments as files and returns 0 when the message loop
 * ends.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LitePad;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Windows-1252, Shift JIS, EUC-JP and other legacy encodings are unavailable unless code pages are registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Scintilla is loaded from the application folder before any test or form is created.
        NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "Scintilla.dll"));
        // Flags are checked in this order and only the first match runs; --macro-test also passes
        // previewOnly.
        if (args.Contains("--self-test")) return SelfTests.Run();
        if (args.Contains("--preview-test")) return SelfTests.Run(previewOnly: true);
        if (args.Contains("--macro-test")) return SelfTests.Run(previewOnly: true, macroOnly: true);
        if (args.Contains("--monitor-test")) return SelfTests.Run(monitorOnly: true);
        if (args.Contains("--ui-test")) return SelfTests.Run(uiOnly: true);
        if (args.Contains("--search-test")) return SelfTests.Run(searchOnly: true);
        if (args.Contains("--window-test")) return SelfTests.Run(windowOnly: true);
        if (args.Contains("--fold-test")) return SelfTests.Run(foldOnly: true);
        if (args.Contains("--indent-test")) return SelfTests.Run(indentOnly: true);
        if (args.Contains("--dialog-test")) return SelfTests.Run(dialogOnly: true);
        bool demo = args.Contains("--demo");
        // The value after --profile is made absolute; if the flag is missing or is the last
        // argument, the folder under LocalApplicationData is used.
        int profileArg = Array.IndexOf(args, "--profile");
        string profile = profileArg >= 0 && profileArg + 1 < args.Length
            ? Path.GetFullPath(args[profileArg + 1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LitePad");
        Directory.CreateDirectory(profile);
        FileStream mutex;
        try
        {
            mutex = new FileStream(Path.Combine(profile, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Mono does not enforce FileShare.None across processes; the byte-range lock does.
            mutex.Lock(0, 1);
        }
        catch (IOException)
        {
            Dialogs.Message("LitePad가 이미 실행 중입니다. 열려 있는 창을 사용해 주세요.", "LitePad");
            return 1;
        }
        // The stream stays open for the whole message loop, so the lock lasts as long as the
        // editor runs.
        using (mutex)
        {
            Application.ThreadException += (_, e) => Dialogs.Message(e.Exception.Message, "LitePad 오류", icon: MessageBoxIcon.Error);
            // Drops every "--" argument and the value after --profile, so
            // {"--profile","p","a.txt"} leaves {"a.txt"}.
            string[] files = args.Where((x, i) => !x.StartsWith("--") && (profileArg < 0 || i != profileArg + 1)).ToArray();
            Application.Run(new MainForm(profile, files, demo));
        }
        return 0;
    }
}
