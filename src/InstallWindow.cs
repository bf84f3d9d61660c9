using System.Net.Http;

namespace FenneRa.PrintUtility;

/// <summary>
/// A small, visible progress window for the download-and-run installer: a few steps, a dot and a
/// number on each, a coloured arc moving along the step that is going on, and a bar that always
/// shows it is still working. Nothing to read and nothing to click. It only turns green — a large
/// tick — once the installer reports success. If it cannot, it shows what actually went wrong,
/// with a Close button.
///
/// Drawn in plain GDI with the flat, square style the rest of this app uses.
/// </summary>
internal sealed class InstallWindow : Form
{
    private static readonly Color Blue = Color.FromArgb(63, 81, 181);
    private static readonly Color Ink = Color.FromArgb(30, 34, 48);
    private static readonly Color Dim = Color.FromArgb(110, 116, 134);
    private static readonly Color Green = Color.FromArgb(46, 125, 50);
    private static readonly Color Pale = Color.FromArgb(236, 238, 244);
    private static readonly Color Red = Color.FromArgb(183, 28, 28);
    /// <summary>
    /// Three steps, matching the three labels; indexes 0..2.
    /// </summary>
    private readonly StepDot[] _dots = new StepDot[3]; // earlier step done, this one working, the next waiting
    private readonly Button _close;

    private readonly Label _foot;
    /// <summary>
    /// 40 ms ticks drive both the spinning arc and the moving bar.
    /// </summary>
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 40 };
    /// <summary>
    /// Armed only after a successful Done, giving 8 s to see the result.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoClose = new() { Interval = 8000 };
    private readonly Label[] _steps = new Label[3];
    private readonly Label _sub;
    private readonly Label _title;
    private float _barX;
    /// <summary>
    /// _ok starts true, but the bar colour only reads it once _finished is set by Done.
    /// </summary>
    private bool _finished, _ok = true;

    public InstallWindow(string version)
    {
        Text = "FenneRa Print Utility";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 330);
        BackColor = Color.White;
        DoubleBuffered = true;
        Font = new Font("Segoe UI", 10f);
        // No icon is not worth failing the window over; the default stays.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        }
        catch
        {
        }

        var mark = new PictureBox
        {
            Size = new Size(56, 56),
            Location = new Point(24, 26),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        // The logo is optional; a missing resource or bad image leaves the box empty.
        try
        {
            using Stream? stream = typeof(InstallWindow).Assembly.GetManifestResourceStream("fennera-logo.png");
            if (stream is not null) mark.Image = Image.FromStream(stream);
        }
        catch
        {
        }

        Controls.Add(mark);

        _title = new Label
        {
            Text = "Installing FenneRa Print Utility",
            Font = new Font("Segoe UI Semibold", 14f),
            ForeColor = Ink,
            Location = new Point(94, 26),
            AutoSize = true
        };
        _sub = new Label
        {
            Text = $"Version {version}  ·  Nothing to click — this takes a few seconds.",
            ForeColor = Dim,
            Location = new Point(96, 58),
            AutoSize = true
        };
        Controls.Add(_title);
        Controls.Add(_sub);

        string[] labels = { "Copying to this PC", "Setting it to start with Windows", "Starting it up for FenneRa" };
        for (int i = 0; i < 3; i++)
        {
            // Rows 42 px apart from y 112; dots sit 4 px higher to centre on the 11 pt label.
            int top = 112 + i * 42;
            _dots[i] = new StepDot
            {
                Number = i + 1,
                Location = new Point(28, top - 4),
                Size = new Size(28, 28)
            };
            _steps[i] = new Label
            {
                Text = labels[i],
                Font = new Font("Segoe UI", 11f),
                ForeColor = Dim,
                Location = new Point(66, top),
                AutoSize = true
            };
            Controls.Add(_dots[i]);
            Controls.Add(_steps[i]);
        }

        _foot = new Label
        {
            Text = "",
            ForeColor = Dim,
            Location = new Point(28, 244),
            Size = new Size(424, 40)
        };
        Controls.Add(_foot);

        _close = new Button
        {
            Text = "Close",
            Location = new Point(372, 286),
            Size = new Size(84, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Blue,
            ForeColor = Color.White,
            Visible = false
        };
        _close.FlatAppearance.BorderSize = 0;
        _close.Click += (_, _) => Close();
        Controls.Add(_close);

        _autoClose.Tick += (_, _) => Close();

        // Movement, and it keeps going until the window is closed.
        _spin.Tick += (_, _) =>
        {
            foreach (StepDot d in _dots)
            {
                if (d.State != StepState.Now) continue;
                // 14° per 40 ms tick, about one turn a second.
                d.Angle = (d.Angle + 14f) % 360f;
                d.Invalidate();
            }

            if (!_finished)
            {
                // The bar wraps after width + 160 so its 160 px block slides fully off the right
                // before reappearing on the left.
                _barX = (_barX + 7f) % (ClientSize.Width + 160);
                // Repaint only the 4 px strip so the labels don't flicker.
                Invalidate(new Rectangle(0, 0, ClientSize.Width, 4));
            }
        };

        Shown += (_, _) =>
        {
            // Step 1 starts on show, not in the constructor, so the spin begins when the window is
            // actually visible.
            Now(0);
            _spin.Start();
        };
        FormClosed += (_, _) =>
        {
            // Timers would otherwise keep ticking into a disposed form.
            _spin.Stop();
            _autoClose.Stop();
        };
    }

    /// <summary>Start a step: its dot spins and its label turns dark. A step already done is left alone.</summary>
    private void Now(int step)
    {
        // Out-of-range is ignored so Tick on the last step can call Now(step + 1) without a check.
        if (step < 0 || step >= _dots.Length || _dots[step].State == StepState.Done) return;
        _dots[step].State = StepState.Now;
        _dots[step].Invalidate();
        _steps[step].ForeColor = Ink;
        _steps[step].Font = new Font("Segoe UI Semibold", 11f);
    }

    /// <summary>Mark a step done (and optionally set its text), then start the next one, thread-safe.</summary>
    public void Tick(int step, string? text = null)
    {
        if (InvokeRequired)
        {
            // Installer work runs off the UI thread; post back and repeat the call there.
            BeginInvoke(new Action(() => Tick(step, text)));
            return;
        }

        // No range check here: step must be 0..2.
        _dots[step].State = StepState.Done;
        _dots[step].Invalidate();
        _steps[step].ForeColor = Ink;
        _steps[step].Font = new Font("Segoe UI", 11f);
        if (text is not null) _steps[step].Text = text;
        Now(step + 1);
    }

    /// <summary>The last step's checking itself is over. <paramref name="ok"/> false if it never answered.</summary>
    public void Done(string message, bool ok = true)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Done(message, ok)));
            return;
        }

        _finished = true;
        _ok = ok;
        foreach (StepDot d in _dots)
        {
            if (d.State != StepState.Now) continue;
            // On failure the working step drops back to waiting rather than showing a tick it did
            // not earn.
            d.State = ok ? StepState.Done : StepState.Next;
            d.Invalidate();
        }

        _title.Text = ok ? "FenneRa Print Utility is ready" : "Not finished yet";
        _sub.Text = ok ? "Installed on this PC. This window closes by itself." : "See below — nothing is lost.";
        _foot.Text = message;
        _foot.ForeColor = ok ? Green : Red;
        _close.Visible = true;
        // Repaint the strip so the bar turns solid green or red.
        Invalidate(new Rectangle(0, 0, ClientSize.Width, 4));

        if (ok) _autoClose.Start(); // a moment to see it, then carry on — nothing left to touch
    }

    /// <summary>See whether the installed copy answers — it may be a moment behind the launch.</summary>
    public static async Task<bool> WaitForPing(int port, int seconds)
    {
        // Short per-try timeout so a hung attempt still leaves room for further 400 ms retries
        // within the deadline.
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(900) };
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            try
            {
                // The response is not disposed; only its status is read.
                if ((await http.GetAsync($"http://127.0.0.1:{port}/ping")).IsSuccessStatusCode)
                    return true;
            }
            catch
            {
            }

            await Task.Delay(400);
        }

        return false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int w = ClientSize.Width;
        using var pale = new SolidBrush(Pale);
        e.Graphics.FillRectangle(pale, 0, 0, w, 4);
        if (_finished)
        {
            using var end = new SolidBrush(_ok ? Green : Red);
            e.Graphics.FillRectangle(end, 0, 0, w, 4);
        }
        else
        {
            using var bar = new SolidBrush(Blue);
            // Drawn 160 px behind _barX so it enters from off the left edge.
            e.Graphics.FillRectangle(bar, _barX - 160, 0, 160, 4);
        }
    }

    private enum StepState
    {
        Next,
        Now,
        Done
    }

    /// <summary>One step's marker: grey and plain while still to come, a pale ring with a blue arc moving round it
    /// while it is going, and a solid green tick once it can see it has worked.</summary>
    private sealed class StepDot : Control
    {
        public float Angle;
        public int Number;
        public StepState State = StepState.Next;

        public StepDot()
        {
            DoubleBuffered = true;
            // Not selectable, so focus never lands on a dot.
            SetStyle(ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, false);
            BackColor = Color.White;
            TabStop = false;
            Cursor = Cursors.Default;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Inset by 2 and shrunk by 5 so a 28 px dot leaves room for the antialiased edge and 3
            // px pen.
            var box = new RectangleF(2, 2, Width - 5f, Height - 5f);
            switch (State)
            {
                case StepState.Next:
                    using (var pale = new SolidBrush(Pale))
                    {
                        g.FillEllipse(pale, box);
                    }
                    using (Font f = new("Segoe UI Semibold", 9f))
                    using (var dim = new SolidBrush(Dim))
                    {
                        string n = Number.ToString();
                        SizeF s = g.MeasureString(n, f);
                        // The half-pixel nudge offsets MeasureString's padding so the digit sits
                        // centred.
                        g.DrawString(n, f, dim, box.X + (box.Width - s.Width) / 2 + .5f, box.Y + (box.Height - s.Height) / 2 + .5f);
                    }

                    break;
                case StepState.Now:
                    using (var track = new Pen(Pale, 3))
                        g.DrawEllipse(track, box.X + 2, box.Y + 2, box.Width - 4, box.Height - 4);
                    using (var spin = new Pen(Blue, 3) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                        g.DrawArc(spin, box.X + 2, box.Y + 2, box.Width - 4, box.Height - 4, Angle, 100);
                    break;
                case StepState.Done:
                    using (var fill = new SolidBrush(Green))
                        g.FillEllipse(fill, box);
                    using (var tick = new Pen(Color.White, 2.4f)
                           {
                               StartCap = System.Drawing.Drawing2D.LineCap.Round,
                               EndCap = System.Drawing.Drawing2D.LineCap.Round,
                               LineJoin = System.Drawing.Drawing2D.LineJoin.Round
                           })
                    {
                        float x = box.X, y = box.Y, d = box.Width;
                        // Tick points are fractions of the dot's width, so it scales with the
                        // control.
                        g.DrawLines(tick, new[]
                        {
                            new PointF(x + d * .28f, y + d * .52f),
                            new PointF(x + d * .44f, y + d * .67f),
                            new PointF(x + d * .73f, y + d * .36f)
                        });
                    }

                    break;
            }
        }
    }
}
