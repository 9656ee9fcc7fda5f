/*
 * These xUnit tests write prefs.txt, start the program the way the player does, and drive it by
 * calling the window's protected On* event methods through reflection, running one Player.Frame
 * after each call. They check the window's bounds, its background pixels, and the saved prefs,
 * which are verified by starting again. Every test shares the static Player state and the files in
 * the working folder.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using UnityEngine;
using Xunit;

namespace MakomoDesktop.Tests;

// Each test starts the program as the player does, then feeds it the window's events.
public sealed class MakomoAppTests
{
    private static Form Start(string prefs = null)
    {
        Player.Window?.Dispose();
        // With null, the file saved by the previous run is kept, so Start() re-reads what the
        // program itself stored.
        if (prefs != null)
        {
            File.WriteAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "prefs.txt"), prefs);
        }
        Player.Start();
        return Player.Window;
    }

    private static void Feed(string name, object e)
    {
        // For example, "MouseDown" invokes Control.OnMouseDown, which raises the event that
        // Input.Attach listens to.
        typeof(Control).GetMethod("On" + name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player.Window, new[] { e });
        Player.Frame();
    }

    private static MouseEventArgs Mouse(MouseButtons button, int x, int y, int delta = 0)
    {
        return new MouseEventArgs(button, 1, x, y, delta);
    }

    private static void Drag(int x, int y)
    {
        var at = Player.Window.Location;
        Cursor.Position = new Point(at.X + x, at.Y + y);
        Feed("MouseDown", Mouse(MouseButtons.Left, x, y));
        // The cursor moves (30, 20) while the button is held, and a frame runs before release, so
        // a drag that takes effect shifts the window by exactly that amount.
        Cursor.Position = new Point(at.X + x + 30, at.Y + y + 20);
        Player.Frame();
        Feed("MouseUp", Mouse(MouseButtons.Left, x, y));
    }

    // Clicks the menu's item at these indices once it is open.
    private static void Choose(string opener, object e, params int[] path)
    {
        var timer = new Timer { Interval = 50 };
        timer.Tick += (sender, args) =>
        {
            timer.Dispose();
            // The timer fires while ShowSettingsMenu pumps messages, so it reads the open
            // ToolStrip from a non-public static field of Application and clicks inside the frame
            // that opened the menu.
            var menu = (ToolStrip)typeof(System.Windows.Forms.Application).GetField("keyboard_capture", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var item = (ToolStripMenuItem)menu.Items[path[0]];
            item.ShowDropDown();
            (path.Length > 1 ? item.DropDownItems[path[1]] : item).PerformClick();
        };
        timer.Start();
        // Feed returns only after the menu has closed, because the opening frame waits for it.
        Feed(opener, e);
    }

    // 200x100: the left half transparent, the right half red.
    private static string HalfRed()
    {
        using var image = new Bitmap(200, 100);
        // A new Bitmap is fully transparent, so only the right half becomes opaque.
        Graphics.FromImage(image).FillRectangle(Brushes.Red, 100, 0, 100, 100);
        image.Save("half.png", ImageFormat.Png);
        return "character.showSample=0\ncharacter.imagePath=half.png\n";
    }

    [Fact]
    public void StartShowsTheSampleAtTheSavedPlaceAndScale()
    {
        var window = Start("window.x=100\nwindow.y=50\ncharacter.scale=0.5");
        // A scale of 0.5 gives 180 × 360, which puts the full sample at 360 × 720.
        Assert.Equal(new Rectangle(100, 50, 180, 360), window.Bounds);
        Assert.NotEqual(window.TransparencyKey.ToArgb(), ((Bitmap)window.BackgroundImage).GetPixel(90, 180).ToArgb());
    }

    [Fact]
    public void DragMovesFromAnOpaquePixelOnlyAndSaves()
    {
        Start(HalfRed() + "window.x=100\nwindow.y=50");
        Drag(60, 90);
        Assert.Equal(new Point(100, 50), Player.Window.Location);
        // With the window 360 × 180, x 60 lies in the transparent half and x 300 in the red half,
        // so only the second drag moves the window.
        Drag(300, 90);
        Assert.Equal(new Point(130, 70), Start().Location);
    }

    [Fact]
    public void WheelScalesBySixPercentANotchDownToTheMinimumAndSaves()
    {
        var window = Start("");
        Feed("MouseWheel", Mouse(MouseButtons.None, 9, 9, 120));
        // One notch up: 360 × 1.06 = 381.6, which rounds to 382; twenty notches down then stop at
        // the 162-wide minimum.
        Assert.Equal(382, window.Width);
        Feed("MouseWheel", Mouse(MouseButtons.None, 9, 9, -120 * 20));
        Assert.Equal(new Size(162, 324), window.ClientSize);
        Assert.Equal(162, Start().Width);
    }

    [Fact]
    public void CustomImageIsShownAtStartInItsProportions()
    {
        var window = Start(HalfRed());
        var image = (Bitmap)window.BackgroundImage;
        Assert.Equal(new Size(360, 180), window.ClientSize);
        Assert.Equal(window.TransparencyKey.ToArgb(), image.GetPixel(50, 90).ToArgb());
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), image.GetPixel(300, 90).ToArgb());
    }

    [Theory]
    [InlineData("missing.png")]
    [InlineData("text.png")]
    public void EscapeQuitsAndSavesThePlaceAfterAStartWithAnUnreadableImage(string name)
    {
        File.WriteAllText("text.png", "not a png");
        var window = Start("character.showSample=0\ncharacter.imagePath=" + name);
        // An unreadable image falls back to the full-scale sample, 720 tall.
        Assert.Equal(720, window.Height);
        window.Location = new Point(220, 140);
        Feed("KeyDown", new KeyEventArgs(Keys.Escape));
        Assert.True(window.IsDisposed);
        Assert.Equal(new Point(220, 140), Start().Location);
    }

    [Fact]
    public void MenuSetsTheSizeTogglesTheSampleAndQuits()
    {
        var window = Start(HalfRed());
        // Indices 2 and 1 pick Size, then 75%, so 360 × 180 becomes 270 × 135; item 1 then
        // switches to the sample at 75%, and item 3 quits.
        Choose("KeyDown", new KeyEventArgs(Keys.F1), 2, 1);
        Assert.Equal(new Size(270, 135), window.ClientSize);
        Choose("KeyDown", new KeyEventArgs(Keys.F1), 1);
        Assert.Equal(new Size(270, 540), window.ClientSize);
        Choose("MouseDown", Mouse(MouseButtons.Right, 135, 270), 3);
        Assert.True(window.IsDisposed);
    }
}
