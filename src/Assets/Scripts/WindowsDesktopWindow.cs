/*
 * Turns the first open Windows Forms form into a borderless, always-on-top window that is hidden
 * from the taskbar and uses magenta as its transparency key. A rendered texture is copied into a
 * new background bitmap, and any pixel with alpha below 0.5 becomes the key colour so that it
 * shows through. The class also reads the cursor, moves and sizes the window, opens a context menu
 * that blocks until it closes and returns the chosen command, and loads PNG files into textures.
 * Dispose frees only the last background bitmap; the form stays open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using UnityEngine;
using Application = System.Windows.Forms.Application;
using Color = System.Drawing.Color;

namespace MakomoDesktop
{
    public sealed class WindowsDesktopWindow : IDisposable
    {
        /// <summary>
        /// This initializer runs before the constructor body, so an instance can only be built
        /// after at least one form is open.
        /// </summary>
        private readonly Form _form = Application.OpenForms[0];

        public WindowsDesktopWindow()
        {
            _form.FormBorderStyle = FormBorderStyle.None;
            _form.TopMost = true;
            _form.ShowInTaskbar = false;
            // The back colour is set to the key itself, so any area the background image leaves
            // uncovered is also see-through.
            _form.BackColor = _form.TransparencyKey = Color.Magenta;
        }

        public Vector2 GetPosition()
        {
            return new Vector2(_form.Left, _form.Top);
        }

        public void SetPosition(Vector2 position)
        {
            _form.Location = new Point(Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.y));
        }

        public bool TryGetCursorPosition(out Vector2 position)
        {
            var cursor = Cursor.Position;
            position = new Vector2(cursor.X, cursor.Y);
            // This always succeeds, and the point is in screen coordinates.
            return true;
        }

        public void SetSize(int width, int height)
        {
            // The border is removed in the constructor, so the client size is also the outer size.
            _form.ClientSize = new Size(width, height);
        }

        public void PresentTexture(Texture2D texture, int width, int height)
        {
            var image = new Bitmap(width, height);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Pixels are sampled by nearest neighbour, and rows are flipped because
                    // texture row 0 is the bottom. For example, a 180-wide texture drawn 360 wide
                    // reads texel 0 for both x 0 and x 1, and screen row 0 reads the texture's top
                    // row.
                    var c = texture.GetPixel(x * texture.width / width, (height - 1 - y) * texture.height / height);
                    // Alpha is dropped; an opaque channel of 0.5 becomes (int)(127.5 + 0.5) = 128.
                    image.SetPixel(x, y, c.a < 0.5f ? _form.TransparencyKey : Color.FromArgb((int)(c.r * 255f + 0.5f), (int)(c.g * 255f + 0.5f), (int)(c.b * 255f + 0.5f)));
                }
            }

            var previous = _form.BackgroundImage;
            _form.BackgroundImage = image;
            // The new image is installed before the old one is freed, so the form never holds a
            // disposed bitmap.
            previous?.Dispose();
        }

        /// <summary>
        /// Returns 0 if the menu closes with no choice, 1 to pick an image, 2 to toggle the sample,
        /// 9 to quit, or the chosen percent from 50 to 150.
        /// </summary>
        public int ShowSettingsMenu(bool showSample, int scalePercent)
        {
            var command = 0;
            ToolStripMenuItem Item(string text, int id, bool isChecked)
            {
                return new ToolStripMenuItem(text, null, (sender, e) => command = id) { Checked = isChecked };
            }

            using (var menu = new ContextMenuStrip())
            {
                var size = new ToolStripMenuItem("サイズ");
                foreach (var percent in new[] { 50, 75, 100, 125, 150 })
                {
                    size.DropDownItems.Add(Item(percent + "%", percent, percent == scalePercent));
                }

                menu.Items.AddRange(new ToolStripItem[] { Item("画像を選択...", 1, false), Item("サンプル画像を表示", 2, showSample), size, Item("終了", 9, false) });
                menu.Show(Cursor.Position);
                // DoEvents lets the click handler set command while this call waits; the sleep
                // keeps the loop from spinning the CPU.
                while (menu.Visible)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            return command;
        }

        public string OpenPngDialog()
        {
            using (var dialog = new OpenFileDialog { Filter = "PNG 画像 (*.png)|*.png" })
            {
                var result = dialog.ShowDialog(_form);
                _form.Focus();
                return result == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public Texture2D LoadPngTexture(string path)
        {
            var texture = new Texture2D(2, 2);
            // A missing file throws from File.ReadAllBytes instead of returning null.
            return texture.LoadImage(File.ReadAllBytes(path)) ? texture : null;
        }

        public void Dispose()
        {
            var image = _form.BackgroundImage;
            _form.BackgroundImage = null;
            image?.Dispose();
        }
    }
}
