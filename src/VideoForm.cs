using System.Drawing;
using System.Windows.Forms;

namespace ModernPlayer;

/// <summary>The main window: black (red with --mp-red), with the surface VLC draws into.</summary>
public sealed class VideoForm : Form
{
    /// <summary>VLC's surface. PlayerHost places, shows and hides it as the page asks.</summary>
    public Control Picture { get; } = new Panel { BackColor = Color.Black, Visible = false };

    public VideoForm(Options options)
    {
        Text = "Modern Player";
        ClientSize = options.Window.IsEmpty ? new Size(1280, 720) : options.Window;
        BackColor = options.Red ? Color.Red : Color.Black;
        Controls.Add(Picture);
    }
}
