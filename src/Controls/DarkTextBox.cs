using System.Drawing.Drawing2D;

namespace TalroVan.Controls;

/// <summary>
/// A rounded dark field around a borderless TextBox. Callers work with Input directly; the frame
/// only paints the border and shows Input's placeholder while the text is empty.
/// </summary>
public sealed class DarkTextBox : Control
{
    private readonly Label _placeholder;
    public PlaceholderTextBox Input { get; }
    public DarkTextBox(bool password)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Input = new PlaceholderTextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.TextPrimary,
            Font = Theme.FontRegular(9.5f),
            UseSystemPasswordChar = password,
        };
        // net48's TextBox has no placeholder of its own, so a label over the text stands in for it
        // and passes its clicks to the field.
        _placeholder = new Label
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.TextSecondary,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.IBeam,
        };
        _placeholder.Click += (_, _) => Input.Focus();
        Input.TextChanged += (_, _) => _placeholder.Visible = Input.Text.Length == 0;
        Input.PlaceholderChanged += (_, _) => _placeholder.Text = Input.PlaceholderText;
        Input.FontChanged += (_, _) => { _placeholder.Font = Input.Font; LayoutInput(); };
        Controls.Add(_placeholder);
        Controls.Add(Input);
        Height = 34;
        LayoutInput();
    }
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutInput();
    }
    /// <summary>
    /// The single-line box sets its own height from the font, so it is centred vertically with a
    /// 12 px inset on both sides. The placeholder takes the whole inner height, because a label
    /// cut to the box's height may draw no text at all.
    /// </summary>
    private void LayoutInput()
    {
        Input.SetBounds(12, Math.Max(0, (Height - Input.Height) / 2), Math.Max(1, Width - 24), Input.Height);
        _placeholder.SetBounds(Input.Left, 1, Input.Width, Math.Max(1, Height - 2));
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 12);
        using (SolidBrush fill = new SolidBrush(Theme.Surface))
        {
            g.FillPath(fill, path);
        }
        using Pen border = new Pen(Input.Focused ? Theme.AccentBlue : Theme.Border);
        g.DrawPath(border, path);
    }

    /// <summary>
    /// The TextBox inside DarkTextBox, with the PlaceholderText that net48 lacks.
    /// </summary>
    public sealed class PlaceholderTextBox : TextBox
    {
        private string _placeholderText = "";
        public event EventHandler? PlaceholderChanged;
        public string PlaceholderText
        {
            get
            {
                return _placeholderText;
            }
            set
            {
                _placeholderText = value;
                PlaceholderChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        // The frame's border colour follows focus, so it is repainted when focus moves.
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Parent?.Invalidate();
        }
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Parent?.Invalidate();
        }
    }
}
