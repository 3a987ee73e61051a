// Stand-in for the Microsoft.Web.WebView2 WinForms control, which cannot be had here: it draws
// nothing and hosts the stdin/stdout page of CoreWebView2.cs.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private SynchronizationContext? _ui;   // the UI thread that called EnsureCoreWebView2Async
    private Uri? _source;

#nullable disable
    /// <summary>Null until EnsureCoreWebView2Async runs (left unannotated, as in the real package).</summary>
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

    public Color DefaultBackgroundColor { get; set; } = Color.White;

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>Setting it navigates, initializing CoreWebView2 first if needed.</summary>
    public Uri? Source
    {
        get => _source;
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            _source = value;
            if (CoreWebView2 is null) _ = EnsureCoreWebView2Async();   // navigates to _source once ready
            else CoreWebView2.Navigate(value.AbsoluteUri);
        }
    }

    /// <summary>Must be called on the UI thread; events are later raised there.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
        if (CoreWebView2 != null) return Task.CompletedTask;
        _ui = SynchronizationContext.Current as WindowsFormsSynchronizationContext ?? new WindowsFormsSynchronizationContext();
        var core = new CoreWebView2(a => _ui.Post(_ => a(), null));
        core.NavigationStarting += (_, e) => NavigationStarting?.Invoke(this, e);
        core.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess && Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? u)) _source = u;
            NavigationCompleted?.Invoke(this, e);
        };
        core.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, e);
        CoreWebView2 = core;
        CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
        if (_source != null) core.Navigate(_source.AbsoluteUri);
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
