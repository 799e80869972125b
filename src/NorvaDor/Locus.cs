/*
 * Plots a live trace of X/Y offsets over axes and guide rings drawn into an off-screen bitmap that
 * this PictureBox displays. Initialize must run first: it binds the owning main form and its
 * current settings, paints the background, and resets the trace; until then draw returns at once.
 * Each draw call maps the offset to a pixel, extends the trace when the pixel changes, and appends
 * an entry to the form's error list. If the form's trend view is visible, it is then redrawn.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace NorvaDor
{
    public class Locus : PictureBox
    {
        private System.ComponentModel.IContainer components;
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (locusB != null) locusB.Dispose();
                if (locusG != null) locusG.Dispose();
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        /// <summary>
        /// Sentinel meaning "no previous point". When draw sees lastPoint equal to it, that call
        /// starts a new trace.
        /// </summary>
        private Point iniPoint = new Point(-100, -100);
        // フォーム
        private main form;
        // ポイント
        private Point lastPoint;
        // bitmap describing the locus
        private Bitmap locusB;
        private Graphics locusG;
        private Settings CurS;

        // 初期設定
        public Locus()
        {
            InitializeComponent();
        }

        // 初期化
        public void Initialize(bool log_clear)
        {
            // The control must sit on a main form or this cast fails. From here on, draw reads
            // settings through CurS.
            form = (main)FindForm();
            CurS = form.S.current;

            this.BackColor = form.BackColor;                // 背景色の設定

            // ビットマップを作成しておく (32 bits: Mono's libgdiplus paints no 24-bit bitmap on screen)
            if (locusB == null)
                locusB = new Bitmap(Width, Height, PixelFormat.Format32bppRgb);

            // Ring spacing is one eighth of the shorter side, and the loop keeps rings whose
            // diameter fits, so i runs 1 to 4. Example: a 200x160 control gives t = 20 and radii
            // 20, 40, 60, 80 around (100, 80).
            int WH = (Width < Height) ? Width : Height;
            double t = WH / 8.0;
            Rectangle s;
            Pen p = new Pen(ForeColor);
            Font f = new Font("Arial", 8.0F);
            SolidBrush b = new SolidBrush(ForeColor);
            int cx = Width / 2;
            int cy = Height / 2;

            locusG = Graphics.FromImage(locusB);
            locusG.Clear(BackColor);
            // 軸
            locusG.DrawLine(p, cx, 0, cx, Height);
            locusG.DrawLine(p, 0, cy, Width, cy);
            // 枠
            for (int i = 1; (i * 2 * t) <= WH; i++)
            {
                int size = (int)(i * t);

                s = new Rectangle(cx - size, cy - size, size * 2, size * 2);
                // Even rings are solid and labelled with their index at their top edge, e.g. "2"
                // at (100, 40) in the example above. Odd rings are dashed.
                if (i % 2 == 0)
                {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                    locusG.DrawArc(p, s, 0.0F, 360.0F);
                    locusG.DrawString(i.ToString(), f, b, cx, cy - size);
                }
                else
                {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
                    p.DashPattern = new Single[] { 2.5F, 2.5F };
                    locusG.DrawArc(p, s, 0.0F, 360.0F);
                }
            }

            // Makes the next draw start a fresh trace instead of joining the point drawn before
            // re-initialization.
            lastPoint = iniPoint;
            Image = locusB;

            locusG.Dispose();
            p.Dispose(); f.Dispose(); b.Dispose();

            if (form.Errors != null)
            {
                if (log_clear)
                {
                    form.Errors.Clear();
                }
            }
        }

        // 描画
        public void draw(double x, double y, DateTime t) // 引数:x,y,t
        {
            if (form == null)
            {
                return;
            }
            if (Double.IsNaN(x) || Double.IsNaN(y))
            {
                return;
            }
            Pen d;
            Pen ld;

            int WH = (Width < Height) ? Width : Height; // 枠の横横・縦の小さいほう
            double size = WH / 8.0;                  // ５：いったん２サイズ、ガイド円のピクセル換算
            // One unit of offset equals one ring spacing, and y grows downward. Example: Width
            // 200, size 20, x = 1.5 gives 100 + 30 = 130.
            Point p = new Point((int)(Width / 2 + (x * size)), (int)(Height / 2 + (y * size)));
            Rectangle s;

            // 描くところ
            if (!lastPoint.Equals(p))
            {

                // On the first point of a trace the segment collapses to that point, so only a dot
                // appears.
                if (lastPoint.Equals(iniPoint))
                {
                    lastPoint = p;
                }
                // UseAverage picks the colour family. The dark pen draws the segment and re-marks
                // the previous point, and the light pen marks the newest point, so only the latest
                // dot stays light.
                if (CurS.UseAverage)
                {
                    d = new Pen(Color.Blue);            // ロックオンしていたらこれで描画
                    ld = new Pen(Color.LightBlue);      // ロックオンしていなかったらこれで描画
                }
                else
                {
                    d = new Pen(Color.DarkGreen);            // ロックオンしていたらこれで描画
                    ld = new Pen(Color.LightGreen);      // ロックオンしていなかったらこれで描画
                }

                locusG = Graphics.FromImage(locusB);
                s = new Rectangle(lastPoint, new Size(1, 1));
                locusG.DrawRectangle(d, s);
                locusG.DrawLine(d, lastPoint, p);
                s = new Rectangle(p, new Size(1, 1));
                locusG.DrawRectangle(ld, s);
                lastPoint = p;

                locusG.Dispose();
                d.Dispose(); ld.Dispose();

                Refresh();

            }
            // Status is 1 when form.lockon is set and 0 otherwise.
            position pos = new position(t, new point(x, y), 0);
            if (form.Errors != null)
            {
                form.Errors.Add(new errorlog((form.lockon) ? 1 : 0, pos, form.calTemp));
            }
            if ((form.errtrend != null) && (form.errtrend.Visible))
            {
                form.errtrend.draw_array(form.Errors);
            }
        }
    }
}
