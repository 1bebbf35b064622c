// Stand-in for the Photino.NET package's window: not the real native window and web view.
// The only Photino.Native that NuGet serves needs glibc 2.38, so on Debian 12 the real window
// cannot load. This keeps the members the shell calls, with the package's signatures, and plays
// the window on the console: WaitForClose prints one line with what the window was given, takes
// each line of standard input as a message from the page, and closes at the end of input;
// SendWebMessage writes the message as one line to standard output.
namespace Photino.NET;

public class PhotinoWindow
{
    public delegate bool NetClosingDelegate(object sender, EventArgs e);

    private readonly List<EventHandler> _createdHandlers = new();
    private readonly List<NetClosingDelegate> _closingHandlers = new();
    private readonly List<EventHandler<string>> _webMessageHandlers = new();

    private string _title = "";
    private int _width;
    private int _height;
    private int _minWidth;
    private int _minHeight;
    private bool _resizable;
    private bool _contextMenuEnabled;
    private bool _devToolsEnabled;
    private string? _iconFile;
    private string? _url;

    public PhotinoWindow(PhotinoWindow? parent = null)
    {
    }

    public PhotinoWindow SetTitle(string title)
    {
        _title = title;
        return this;
    }

    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefault) => this;

    public PhotinoWindow SetSize(int width, int height)
    {
        _width = width;
        _height = height;
        return this;
    }

    public PhotinoWindow SetMinSize(int minWidth, int minHeight)
    {
        _minWidth = minWidth;
        _minHeight = minHeight;
        return this;
    }

    public PhotinoWindow Center() => this;

    public PhotinoWindow SetResizable(bool resizable)
    {
        _resizable = resizable;
        return this;
    }

    public PhotinoWindow SetContextMenuEnabled(bool enabled)
    {
        _contextMenuEnabled = enabled;
        return this;
    }

    public PhotinoWindow SetDevToolsEnabled(bool enabled)
    {
        _devToolsEnabled = enabled;
        return this;
    }

    public PhotinoWindow SetGrantBrowserPermissions(bool grant) => this;

    public PhotinoWindow SetIconFile(string iconFile)
    {
        _iconFile = iconFile;
        return this;
    }

    public PhotinoWindow Load(string path)
    {
        _url = path;
        return this;
    }

    public PhotinoWindow RegisterWindowCreatedHandler(EventHandler handler)
    {
        _createdHandlers.Add(handler);
        return this;
    }

    public PhotinoWindow RegisterWindowClosingHandler(NetClosingDelegate handler)
    {
        _closingHandlers.Add(handler);
        return this;
    }

    public PhotinoWindow RegisterWebMessageReceivedHandler(EventHandler<string> handler)
    {
        _webMessageHandlers.Add(handler);
        return this;
    }

    public void WaitForClose()
    {
        var icon = _iconFile is null ? "" : $" icon=\"{_iconFile}\"";
        Console.WriteLine(
            $"[window] title=\"{_title}\" size={_width}x{_height} minSize={_minWidth}x{_minHeight} " +
            $"resizable={_resizable} contextMenu={_contextMenuEnabled} devTools={_devToolsEnabled}{icon} url={_url}");

        foreach (var handler in _createdHandlers) handler(this, EventArgs.Empty);

        string? line;
        while ((line = Console.In.ReadLine()) is not null)
        {
            foreach (var handler in _webMessageHandlers) handler(this, line);
        }

        foreach (var handler in _closingHandlers) handler(this, EventArgs.Empty);
    }

    public void SendWebMessage(string message) => Console.WriteLine(message);
}
