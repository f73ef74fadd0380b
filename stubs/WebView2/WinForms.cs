// A stand-in for the WinForms control of Microsoft's WebView2 browser (package Microsoft.Web.WebView2),
// built on every OS but Windows. It draws nothing; its CoreWebView2 is the stand-in in Core.cs.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public Color DefaultBackgroundColor { get; set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(environment);
        return Task.CompletedTask;
    }
}
