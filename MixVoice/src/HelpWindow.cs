/*
 * A modal help browser with a list of topic titles on the left, owner-drawn as tall wrapped cards,
 * and a scrolling body on the right. The topics come from HelpContent for the current language.
 * Selecting a topic or resizing the body calls Render, which disposes the previous labels and
 * stacks new word-wrapped labels: the title in the large bold heading font, then one label per
 * newline-separated paragraph. F1 is swallowed and Escape closes the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MixVoice;

sealed class HelpWindow : AppWindow
{
    readonly ListBox list;
    readonly Panel body;
    readonly HelpTopic[] topics;
    readonly Font heading;

    internal HelpWindow()
    {
        Text = L10n.T("Справка"); ClientSize = new Size(1040, 640);
        topics = HelpContent.Topics(L10n.Lang);
        heading = new Font(Font.FontFamily, 18, FontStyle.Bold);
        list = new ListBox { Dock = DockStyle.Left, Width = 280, IntegralHeight = false, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 56, AccessibleName = L10n.T("Темы справки") };
        body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24) };
        // The body is added before the list so the list docks into the left strip and the body
        // fills the remaining width.
        Controls.Add(body); Controls.Add(list);
        list.DrawItem += (sender, e) =>
        {
            // DrawItem can arrive with index -1 when there is no item to paint, and topics[-1]
            // would throw.
            if (e.Index < 0) return;
            using (var back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Indigo : Theme.Card))
                e.Graphics.FillRectangle(back, e.Bounds);
            TextRenderer.DrawText(e.Graphics, topics[e.Index].title, list.Font, Rectangle.Inflate(e.Bounds, -12, -4), Theme.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            e.DrawFocusRectangle();
        };
        foreach (var topic in topics) list.Items.Add(topic.title);
        // The index is set after both handlers are attached, so this assignment performs the first
        // Render.
        list.SelectedIndexChanged += delegate { Render(); }; body.SizeChanged += delegate { Render(); }; list.SelectedIndex = 0;
    }
    internal static void Open(IWin32Window owner = null) { using (var window = new HelpWindow()) window.ShowDialog(owner); }
    internal void SelectTopic(int index) { list.SelectedIndex = index; }
    internal int SelectedTopic { get => list.SelectedIndex; }
    /// <summary>
    /// Runs F1 through the window's key handling with an empty message and reports whether it was
    /// consumed, which is true because F1 is swallowed.
    /// </summary>
    internal bool HelpKeyForTest() { var message = new Message(); return ProcessCmdKey(ref message, Keys.F1); }
    void Render()
    {
        if (list.SelectedIndex < 0) return;
        // Every old label is removed and disposed, so repeated renders do not leak window handles.
        body.SuspendLayout(); while (body.Controls.Count > 0) { Control old = body.Controls[0]; body.Controls.RemoveAt(0); old.Dispose(); }
        // Scroll is reset before labels are placed, so the absolute y positions line up with the
        // top of the unscrolled panel.
        body.AutoScrollPosition = Point.Empty;
        int y = 24; Append(topics[list.SelectedIndex].title, heading, ref y);
        foreach (var part in topics[list.SelectedIndex].body.Split('\n')) Append(part, Font, ref y);
        body.AutoScrollMinSize = new Size(0, y + 12); Theme.Apply(body); body.ResumeLayout();
    }
    void Append(string text, Font font, ref int y)
    {
        // Leaves 24px for the label's left offset plus a right margin, with a floor of 100px. For
        // example, a 760px-wide body gives labels 696px wide.
        var width = Math.Max(100, body.ClientSize.Width - 64);
        var measured = TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        body.Controls.Add(new Label { Text = text, Font = font, UseMnemonic = false, Location = new Point(24, y), Size = new Size(width, measured.Height + 8) });
        // Each label gets 8px of slack below its measured text, then a 16px gap. A 40px text block
        // makes a 48px label and advances y by 64.
        y += measured.Height + 8 + 16;
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        if (key == Keys.F1) return true;          // Suppress at the component that owns this modal help.
        if (key == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, key);
    }
    /// <summary>
    /// The heading font is created by this window, so it is released here on explicit disposal.
    /// </summary>
    protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) heading.Dispose(); }
}
