namespace FenneRa.PrintUtility;

/// <summary>
/// While FenneRa support may see this screen: the code to read out, who took it, whether they are
/// watching now, when the code runs out and when a picture last went out, and a Stop button.
///
/// Drawn in the same flat, square style as the install window.
/// </summary>
internal sealed class SupportWindow : Form
{
    private static readonly Color Ink = Color.FromArgb(30, 34, 48);
    private static readonly Color Dim = Color.FromArgb(110, 116, 134);
    private static readonly Color Red = Color.FromArgb(183, 28, 28);

    private readonly Label _title;
    private readonly Label _code;
    private readonly Label _who;
    private readonly Label _times;
    private readonly Button _stop;

    public SupportWindow(Action stop)
    {
        Text = "FenneRa support";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 230);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);

        _title = new Label { Font = new Font("Segoe UI Semibold", 14f), ForeColor = Ink, Location = new Point(24, 20), AutoSize = true };
        _code = new Label { Font = new Font("Segoe UI Semibold", 26f), ForeColor = Ink, Location = new Point(22, 54), AutoSize = true };
        _who = new Label { ForeColor = Ink, Location = new Point(26, 110), Size = new Size(370, 22) };
        _times = new Label { ForeColor = Dim, Location = new Point(26, 136), Size = new Size(370, 44) };

        _stop = new Button
        {
            Text = "Stop",
            Location = new Point(312, 186),
            Size = new Size(84, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Red,
            ForeColor = Color.White,
        };
        _stop.FlatAppearance.BorderSize = 0;
        _stop.Click += (_, _) => stop();

        Controls.AddRange(new Control[] { _title, _code, _who, _times, _stop });
    }

    /// <summary>Fills in the session and brings the window up.</summary>
    public void Show(SupportAgent.State state, DateTime? lastShotUtc)
    {
        _title.Text = state.Watching ? "FenneRa support is watching this screen" : "FenneRa support may see this screen";
        _title.ForeColor = state.Watching ? Red : Ink;
        _code.Text = "Code " + state.Code;
        _who.Text = state.TechnicianName is { } name
            ? name + " from FenneRa support took the code" + (state.Watching ? " and is watching now." : ".")
            : "Read this code to FenneRa support.";
        _times.Text = $"The code runs out at {state.ExpiresAtUtc.ToLocalTime():hh:mm tt}."
            + (lastShotUtc is { } shot ? $"\nA picture last went out at {shot.ToLocalTime():hh:mm:ss tt}." : "\nNo picture has gone out yet.");
        // A long name wraps the line about the technician; what sits below moves down with it.
        _who.Height = Math.Max(22, TextRenderer.MeasureText(_who.Text, _who.Font, new Size(_who.Width, 0), TextFormatFlags.WordBreak).Height);
        _times.Top = _who.Bottom + 4;
        _stop.Top = _times.Bottom + 6;
        ClientSize = new Size(420, _stop.Bottom + 14);
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
    }
}
