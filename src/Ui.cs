/*
 * Shared look for the program's windows: fixed colours, a font factory, builders for flat buttons
 * and labels, and the window icon. Each builder returns a new control that the caller places and
 * adds to its own form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalleRex
{
    // =====================================================================
    //  Ui — Windows Forms の道具箱。色・フォント（Yu Gothic UI）・ボタン・
    //  ラベル・アイコン。
    // =====================================================================
    internal static class Ui
    {
        public static readonly Color Bg = Color.FromArgb(255, 251, 240);     // クリーム #FFFBF0
        public static readonly Color Accent = Color.FromArgb(245, 158, 11);  // アンバー #F59E0B
        public static readonly Color Ink = Color.FromArgb(18, 18, 18);       // #121212
        public static readonly Color Sub = Color.FromArgb(90, 80, 70);

        /// <summary>
        /// Each call creates a new Font object, which the caller or the control using it keeps.
        /// </summary>
        public static Font F(float size, bool bold = false)
        {
            return new Font("Yu Gothic UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Dark swaps the colours to white text on the ink background, for the main action button.
        /// </summary>
        public static Button Btn(string text, bool dark = false)
        {
            var b = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = dark ? Ink : Color.White,
                ForeColor = dark ? Color.White : Ink,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 190, 170);
            return b;
        }

        public static Label Lbl(string text, int x, int y)
        {
            // Auto-sized, and placed 3 pixels below the given y.
            return new Label { Text = text, AutoSize = true, Location = new Point(x, y + 3) };
        }

        /// exe が持つアイコンを窓にも使う。
        public static void Cat(Form f)
        {
            // When extraction fails, the form keeps its default icon.
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { }
        }
    }
}
