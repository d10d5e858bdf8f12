// Plain stand-in for the SpiderEye web-view library (a renderer): a window is a form showing the text of the page it loaded.
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SpiderEye;

public class Window : IDisposable
{
    private readonly Form _form = new() { StartPosition = FormStartPosition.CenterScreen };
    private readonly Label _page = new() { Dock = DockStyle.Fill, Padding = new Padding(8) };

    public Window()
    {
        _form.Controls.Add(_page);
        _form.FormClosed += (sender, args) =>
        {
            Application.Closed(this);
            Closed?.Invoke(this, EventArgs.Empty);
        };
        _form.Disposed += (sender, args) => Application.Closed(this);
    }

    public event EventHandler? Closed;

    public string Title
    {
        get => _form.Text;
        set => _form.Text = value;
    }

    public AppIcon? Icon
    {
        get;
        set
        {
            field = value;
            _form.Icon = value?.Icon;
        }
    }

    public bool EnableDevTools { get; set; }

    public Size MinSize
    {
        get => _form.MinimumSize;
        set => _form.MinimumSize = value;
    }

    public WindowBridge Bridge { get; } = new();

    /// <summary>
    /// Unlike SpiderEye, which renders the page in a web view, this stub shows only its text in a
    /// label, with scripts, styles and tags removed.
    /// </summary>
    public void LoadUrl(string url)
    {
        var html = Application.ContentProvider?.GetContent(url) ?? $"404 - {url} nebyl nalezen";
        var text = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>|<[^>]+>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        _page.Text = string.Join(Environment.NewLine, Regex.Split(System.Net.WebUtility.HtmlDecode(text), "\\s*\\n\\s*")).Trim();
    }

    public void Show()
    {
        Application.Opened(this);
        _form.Show();
        _form.Activate();
    }

    public void Dispose() => _form.Dispose();
}
