/*
 * Part of the Linux stand-in for Windows' popup menus (stubs/user32.c calls it through Mono's
 * embedding API); not Windows code. It shows the items as a WinForms ContextMenuStrip and pumps
 * Application.DoEvents until an item is picked, the menu closes or Close is called, so WinForms
 * timers keep ticking meanwhile, as they do inside a native menu's loop.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

static class TrayMenu
{
    const int Checked = 0x8, Disabled = 0x3, Separator = 0x800, RightAlign = 0x8, BottomAlign = 0x20;
    static ContextMenuStrip menu;
    static int chosen;
    static bool closed;

    static void Begin() { menu = new ContextMenuStrip(); chosen = 0; closed = false; }

    static void Add(int id, int flags, string text)
    {
        if ((flags & Separator) != 0) { menu.Items.Add(new ToolStripSeparator()); return; }
        menu.Items.Add(new ToolStripMenuItem(text) { Tag = id, Checked = (flags & Checked) != 0, Enabled = (flags & Disabled) == 0 });
    }

    /// <summary>With the align flags the point is the menu's right or bottom edge, as in TrackPopupMenuEx.</summary>
    static int Show(int x, int y, int flags)
    {
        menu.ItemClicked += delegate(object sender, ToolStripItemClickedEventArgs e) { chosen = (int)e.ClickedItem.Tag; closed = true; };
        menu.Closed += delegate { closed = true; };
        Size size = menu.GetPreferredSize(Size.Empty);
        menu.Show(new Point((flags & RightAlign) != 0 ? x - size.Width : x, (flags & BottomAlign) != 0 ? y - size.Height : y));
        while (!closed) { Application.DoEvents(); Thread.Sleep(10); }
        menu.Close();
        menu.Dispose();
        menu = null;
        return chosen;
    }

    static int ItemRect(int index, ref int left, ref int top, ref int right, ref int bottom)
    {
        if (menu == null || !menu.Visible || index < 0 || index >= menu.Items.Count) return 0;
        Rectangle bounds = menu.RectangleToScreen(menu.Items[index].Bounds);
        left = bounds.Left; top = bounds.Top; right = bounds.Right; bottom = bounds.Bottom;
        return 1;
    }

    static void Close() { closed = true; }
}
