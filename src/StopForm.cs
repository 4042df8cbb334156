/*
 * Implements a borderless, always-on-top countdown window for when a rule forces a stop, plus a
 * modal password prompt. Open fills in the texts and starts a one-second timer. Each Tick lowers
 * the shared counter `left`; when it reaches zero, Tick hides the form and raises TimeUp. An
 * extension button hides the form and raises Extend with 15, 30 or 60 minutes, but if a password
 * hash was given, the typed text must first pass Pass.Check. PassDialog can only be used through
 * its static Check, which builds, shows and disposes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalleRex {
    // Shown at a hard stop. Counts down the grace time, then closes the app; a parent can extend it.
    class StopForm : Form {
        readonly Label title = new Label(), reason = new Label(), count = new Label(), err = new Label(), note = new Label();
        readonly TextBox pass = new TextBox { UseSystemPasswordChar = true };
        readonly Button now = Ui.Btn("今すぐ閉じる", true);
        readonly Timer timer = new Timer { Interval = 1000 };
        /// <summary>
        /// `needPass` comes from the hash being non-empty, so a missing hash leaves extension open
        /// to anyone.
        /// </summary>
        Rule rule; int left; bool needPass; string hash = "";
        public event Action<Rule, int> Extend;   // minutes of extension
        public event Action<Rule> TimeUp;

        public StopForm() {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Ui.Bg;
            ClientSize = new Size(480, 316);
            this.Font = Ui.F(10f);
            // The 4-pixel accent frame is drawn 2 pixels in, so the whole pen width stays inside
            // the client area of the borderless window.
            this.Paint += (s, e) => { using (var p = new Pen(Ui.Accent, 4)) e.Graphics.DrawRectangle(p, 2, 2, ClientSize.Width - 4, ClientSize.Height - 4); };

            title.SetBounds(20, 16, 440, 34); title.Font = Ui.F(15f, true);
            reason.SetBounds(20, 54, 440, 26); reason.Font = Ui.F(12f);
            count.SetBounds(20, 84, 440, 54); count.Font = Ui.F(12f, true); count.ForeColor = Color.FromArgb(180, 83, 9);
            // Setting `left` to 0 and then counting down takes it to -1, so Tick goes straight to
            // its stop branch: it stops the timer, hides the form and raises TimeUp.
            now.SetBounds(20, 142, 440, 36); now.Font = Ui.F(10.5f, true); now.Click += (s, e) => { left = 0; Tick(true); };

            var la = new Label { Text = "のばすとき（おうちの人）", AutoSize = true, Location = new Point(20, 192), ForeColor = Ui.Sub };
            pass.SetBounds(20, 216, 150, 28);
            int x = 180;
            // This builds three buttons at x = 180, 274 and 368. The 60-minute one is labelled as
            // one hour, and each click handler uses its own copy of the minutes.
            foreach (int m in new[] { 15, 30, 60 }) {
                var b = Ui.Btn(m == 60 ? "＋1時間" : "＋" + m + "分", false);
                b.SetBounds(x, 214, 88, 32); x += 94; int min = m;
                b.Click += (s, e) => TryExtend(min);
                Controls.Add(b);
            }
            err.SetBounds(20, 252, 440, 22); err.ForeColor = Color.FromArgb(200, 30, 30);
            note.SetBounds(20, 276, 440, 34); note.ForeColor = Ui.Sub; note.Font = Ui.F(9f);
            Controls.AddRange(new Control[] { title, reason, count, now, la, pass, err, note });
            AcceptButton = null;
            // Pressing Enter in the password box is treated as the smallest extension, 15 minutes.
            // SuppressKeyPress stops the key from going any further.
            pass.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; TryExtend(15); } };
            timer.Tick += (s, e) => Tick(true);
        }

        /// <summary>
        /// This adds WS_EX_TOOLWINDOW, which keeps the window out of the Alt+Tab list.
        /// </summary>
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= 0x80; return cp; } }

        /// <summary>
        /// A grace of 0 or less makes the first Tick hide the form and raise TimeUp at once, and the
        /// form is then not shown.
        /// </summary>
        public void Open(Rule r, Status st, int grace, string passHash) {
            // A null hash is turned into an empty string, which means no password is required.
            rule = r; left = grace; hash = passHash ?? ""; needPass = hash.Length > 0;
            title.Text = "＝・ω・＝  " + r.Name;
            reason.Text = st.Text + (st.Kind == Kind.Rest ? "（" + r.BreakMin + "分休んでね）" : "");
            pass.Visible = needPass; pass.Text = ""; err.Text = "";
            note.Text = needPass ? "パスワードを入れて、のばす時間を押します。"
                           : "パスワードを決めると、のばせるのはおうちの人だけになります（決まりの画面の「設定」）。";
            // Passing false refreshes the label without using up a second. For example, a grace of
            // 30 first shows 30, and the 30th timer tick then closes the form.
            Tick(false);
            if (left <= 0) return;
            Show(); Activate(); timer.Start();
        }

        // countDown: count down one second before updating; at zero hide and raise TimeUp
        void Tick(bool countDown = true) {
            if (countDown) left -= 1;
            // While `left` is positive, only the label changes; the timer keeps firing every 1000
            // ms.
            if (left > 0) {
                count.Text = "あと " + left + " 秒で閉じます。\n今のうちに保存（セーブ）してね。";
            } else {
                timer.Stop(); Hide();
                if (TimeUp != null) TimeUp(rule);
            }
        }

        void TryExtend(int min) {
            // A wrong password logs the attempt and leaves the form open. The timer keeps running,
            // so the countdown can still reach zero while the password is being typed.
            if (needPass && !Pass.Check(hash, pass.Text)) {
                err.Text = "パスワードがちがいます"; pass.SelectAll(); pass.Focus();
                Store.Log("パスワードがちがいました（のばす）");
                return;
            }
            // The timer is stopped before Extend is raised, so TimeUp is not raised afterwards for
            // this opening.
            timer.Stop(); Hide();
            if (Extend != null) Extend(rule, min);
        }
    }

    // Modal password prompt.
    class PassDialog : Form {
        readonly TextBox box = new TextBox { UseSystemPasswordChar = true };
        PassDialog(string what) {
            Text = "ネコアプリタイマー"; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Ui.Bg; this.Font = Ui.F(10f);
            ClientSize = new Size(320, 130); Ui.Cat(this);
            Controls.Add(new Label { Text = "おうちの人のパスワード（" + what + "）", AutoSize = true, Location = new Point(14, 14) });
            box.SetBounds(14, 42, 292, 28);
            Controls.Add(box);
            var ok = Ui.Btn("OK", true); ok.SetBounds(130, 84, 84, 32); ok.DialogResult = DialogResult.OK;
            var no = Ui.Btn("やめる", false); no.SetBounds(222, 84, 84, 32); no.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { ok, no }); AcceptButton = ok; CancelButton = no;
        }
        public static bool Check(string hash, string what) {
            using (var d = new PassDialog(what)) {
                // Cancel or closing the dialog returns false without checking the hash. True comes
                // back only when OK is pressed and the typed text matches.
                return d.ShowDialog() == DialogResult.OK && Pass.Check(hash, d.box.Text);
            }
        }
    }
}
