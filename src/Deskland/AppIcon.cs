/*
 * Draws a 32 by 32 transparent bitmap with a gray square outline and returns it as an Icon, which
 * the settings window uses as its window icon.
 */
using System;
using System.Drawing;

// 托盘图标：还没有图标美术时画一个空白占位图标。
internal static class AppIcon
{
    public static Icon Create()
    {
        using (Bitmap bitmap = new Bitmap(32, 32))
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.DrawRectangle(Pens.Gray, 2, 2, 27, 27);
            }
            IntPtr handle = bitmap.GetHicon();
            try
            {
                // Icon.FromHandle does not take ownership of the handle, so the clone keeps its
                // own copy and the finally block can destroy the GetHicon handle without breaking
                // the returned icon.
                using (Icon icon = Icon.FromHandle(handle)) return (Icon)icon.Clone();
            }
            finally
            {
                Native.DestroyIcon(handle);
            }
        }
    }
}
