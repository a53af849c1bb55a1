/*
 * Keeps a rolling list of at most sixty clamped percentage samples and repaints the panel whenever
 * one is added. Add feeds the list, and OnPaint draws a quarter grid and then the line, with the
 * newest sample at the right edge. Wrap places a caption row above the graph.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PcMaintenance {
    // Draws a live history graph of percentages (0-100) over a rolling window of samples.
    internal sealed class HistoryGraph : Panel {
        private const int Capacity = 60;
        private readonly Color line;
        private readonly List<double> values = new List<double>();

        internal HistoryGraph(Color lineColor) {
            line = lineColor;
            DoubleBuffered = true;
            BackColor = Dashboard.PanelColor;
        }

        internal void Add(double percent) {
            // NaN samples are dropped without a repaint, and other values are clamped, so 130
            // becomes 100.
            if (Double.IsNaN(percent)) return;
            values.Add(Math.Max(0, Math.Min(100, percent)));
            // Each Add grows the list by one, so removing the oldest item once keeps it at sixty.
            if (values.Count > Capacity) values.RemoveAt(0);
            Invalidate();
        }

        internal static Control Wrap(string title, HistoryGraph graph) {
            TableLayoutPanel holder = new TableLayoutPanel();
            holder.Dock = DockStyle.Fill;
            holder.ColumnCount = 1; holder.RowCount = 2;
            holder.BackColor = Dashboard.PanelColor;
            holder.RowStyles.Add(new RowStyle(SizeType.Absolute, Dashboard.Px(24)));
            holder.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label t = Dashboard.LabelFor(title, 9, Dashboard.Muted, 0, 0);
            t.AutoSize = false; t.Dock = DockStyle.Fill;
            holder.Controls.Add(t, 0, 0);
            graph.Dock = DockStyle.Fill;
            holder.Controls.Add(graph, 0, 1);
            return holder;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Math.Max keeps the plot at least one pixel wide and high on tiny panels.
            Rectangle plot = new Rectangle(6, 6, Math.Max(1, ClientSize.Width - 12), Math.Max(1, ClientSize.Height - 12));
            // Faint grid at 25/50/75%
            using (Pen grid = new Pen(Color.FromArgb(55, 70, 92))) {
                for (int i = 1; i < 4; i++) {
                    int y = plot.Top + plot.Height * i / 4;
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                }
            }
            // A line needs two points, so with fewer samples only the grid shows.
            if (values.Count < 2) return;
            PointF[] pts = new PointF[values.Count];
            for (int i = 0; i < values.Count; i++) {
                // Samples are right-aligned: with three, slots 57 to 59 of 59 are used, so the
                // last lands on plot.Right.
                float x = plot.Left + (float)(Capacity - values.Count + i) * plot.Width / (Capacity - 1);
                // Screen y grows downward, so 0% sits at the bottom and 100% at the top.
                float y = plot.Bottom - (float)(values[i] / 100.0) * plot.Height;
                pts[i] = new PointF(x, y);
            }
            using (Pen p = new Pen(line, 2f)) g.DrawLines(p, pts);
        }
    }
}
