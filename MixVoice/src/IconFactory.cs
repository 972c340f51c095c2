/*
 * Paints the app icon in a 100×100 coordinate space scaled to any pixel size. The artwork is a
 * gradient rounded square, a white microphone on a stand, and a status dot whose colour follows
 * the state. Make turns a 32px rendering into a managed Icon and frees the native handle. WriteIco
 * renders six sizes, encodes each as PNG and writes them into a single .ico file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace MixVoice;

static class IconFactory
{
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);

    /// <summary>Draws the 100px authored artwork itself at any requested size.</summary>
    public static Bitmap Draw(int size, int state = IconState.Idle)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            // All coordinates below are in 100-unit space; for size 16 the scale is 0.16.
            graphics.ScaleTransform(size / 100f, size / 100f);
            using (var background = new GraphicsPath())
            {
                // Four corner arcs of diameter 38 trace a rounded square from 3 to 97 with a
                // corner radius of 19.
                background.AddArc(3, 3, 38, 38, 180, 90); background.AddArc(59, 3, 38, 38, 270, 90);
                background.AddArc(59, 59, 38, 38, 0, 90); background.AddArc(3, 59, 38, 38, 90, 90);
                background.CloseFigure();
                using (Brush gradient = new LinearGradientBrush(new Point(0, 0), new Point(100, 100), Theme.Indigo, Theme.Teal))
                    graphics.FillPath(gradient, background);
            }
            using (var cradle = new Pen(Color.White, 7) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // The arc from 0° to 180° is the lower half of the ellipse and forms the cradle
                // under the capsule. The two lines are the stem and the base.
                graphics.DrawArc(cradle, 29, 27, 42, 43, 0, 180);
                graphics.DrawLine(cradle, 50, 72, 50, 82); graphics.DrawLine(cradle, 37, 83, 63, 83);
            }
            using (Brush microphone = new SolidBrush(Color.White))
            {
                // Two 22px circles joined by a rectangle make a pill-shaped capsule spanning y =
                // 15 to 58.
                graphics.FillEllipse(microphone, 39, 15, 22, 22); graphics.FillRectangle(microphone, 39, 25, 22, 22); graphics.FillEllipse(microphone, 39, 36, 22, 22);
            }
            // Recording gives a red dot and ModelMissing gives gray. Any other value gives amber.
            Color orb = state == IconState.Recording ? Theme.Red : state == IconState.ModelMissing ? Color.Gray : Theme.Amber;
            using (Brush brush = new SolidBrush(orb)) graphics.FillEllipse(brush, 68, 13, 23, 23);
        }
        return bitmap;
    }
    public static Icon Make(int state = IconState.Idle)
    {
        // GetHicon creates a native icon that has to be freed with DestroyIcon. The clone gives a
        // returned Icon that stays usable after the finally block destroys that handle.
        using (var bitmap = Draw(32, state)) { IntPtr hIcon = bitmap.GetHicon(); try { using (var native = Icon.FromHandle(hIcon)) return (Icon)native.Clone(); } finally { DestroyIcon(hIcon); } }
    }
    public static void WriteIco(string path)
    {
        int[] sizes = { 16, 20, 24, 32, 48, 256 };
        var images = new List<byte[]>();
        foreach (int size in sizes) using (var bitmap = Draw(size)) using (var stream = new MemoryStream()) { bitmap.Save(stream, ImageFormat.Png); images.Add(stream.ToArray()); }
        using (var file = new BinaryWriter(File.Create(path)))
        {
            // ICO header: a reserved zero, type 1 for icon, then the image count.
            file.Write((short)0); file.Write((short)1); file.Write((short)sizes.Length);
            // Image data starts after the 6-byte header and one 16-byte directory entry per image:
            // 6 + 6 × 16 = 102.
            int offset = 6 + sizes.Length * 16;
            for (int i = 0; i < sizes.Length; i++)
            {
                // In ICO directory entries a width or height byte of 0 means 256.
                file.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); file.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
                // Palette count 0, reserved 0, one colour plane, 32 bits per pixel.
                file.Write((byte)0); file.Write((byte)0); file.Write((short)1); file.Write((short)32);
                // Each entry records its PNG length and start offset. The offset then advances, so
                // the frames written below sit back to back in the same order.
                file.Write(images[i].Length); file.Write(offset); offset += images[i].Length;
            }
            foreach (byte[] image in images) file.Write(image);
        }
    }
}
