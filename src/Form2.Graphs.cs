/*
 * Runs the simulation on a background thread and draws its history. ThreadProcSafe plays one round
 * per pass while holding a lock on the form. It shifts the five per-round series in ultimategraph
 * one place older, stores the new figures and the latest bar and age distributions, and then hands
 * datax to runner. The per-graph methods share one signature, and each passes drawgraph the start
 * of its own 1000-double block. drawgraph renders off-screen and swaps the picture in through
 * Invoke, so the UI thread must keep pumping messages while rounds run.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BARGAME
{
    public partial class Form2
    {
        // ultimategraph holds 1000 doubles a graph: the rounds of winningbars, winners,
        // avgstratscores, beststrat and numdeaths (the newest last), then bardist and agedist.
        private unsafe void ThreadProcSafe()
        {
            std.AnsiString file = default(std.AnsiString);
            // The file name is copied to native memory once, and that copy is freed only after the
            // loop breaks.
            this.MarshalString(this.filename, &file);
            while (true)
            {
                // The round, the shift and runner all run under the lock; SetText and the sleep
                // come after it, so the lock is not held while waiting.
                lock (this)
                {
                    // A thread that a later Start replaced ends here.
                    if (this.stop != 1 || this.backendthread != Thread.CurrentThread)
                    {
                        break;
                    }
                    this.PassGraph = Module1.playround(this.town, &file);
                    double* g = this.ultimategraph;
                    // Moves doubles 1 to 4999 down one place: 40000 bytes is the 5000-double
                    // destination and 39992 bytes the 4999 moved. Each block drops its oldest
                    // value, and slots 999, 1999, 2999 and 3999 pick up the next block's first
                    // value, which the lines below overwrite.
                    Buffer.MemoryCopy(g + 1, g, 40000L, 39992L);
                    g[999] = this.PassGraph->winningbars;
                    g[1999] = this.PassGraph->winners;
                    g[2999] = this.PassGraph->avgstratscores;
                    g[3999] = this.PassGraph->beststrat;
                    g[4999] = this.PassGraph->numdeaths;
                    // Only numbars entries of the bar block are written, one counter per bar.
                    for (int i = 0; i < this.numbars; i++)
                    {
                        g[5000 + i] = this.PassGraph->bardist[i];
                    }
                    for (int i = 0; i < 100; i++)
                    {
                        g[6000 + i] = this.PassGraph->agedist[i];
                    }
                    this.runner(this.datax);
                    this.turn++;
                }
                this.SetText(this.turn.ToString());
                Thread.Sleep(this.sleepytime);
            }
            Module1.delete(file.ptr);
        }

        private unsafe void winningbars(double* data, int count, int slot)
        {
            this.drawgraph(data, this.ultimategraph, count, slot);
        }

        private unsafe void winners(double* data, int count, int slot)
        {
            this.drawgraph(data, this.ultimategraph + 1000, count, slot);
        }

        private unsafe void avgstratscores(double* data, int count, int slot)
        {
            this.drawgraph(data, this.ultimategraph + 2000, count, slot);
        }

        private unsafe void beststrat(double* data, int count, int slot)
        {
            this.drawgraph(data, this.ultimategraph + 3000, count, slot);
        }

        private unsafe void numdeaths(double* data, int count, int slot)
        {
            this.drawgraph(data, this.ultimategraph + 4000, count, slot);
        }

        private unsafe void bardist(double* data, int count, int slot)
        {
            this.drawgraph(data, this.ultimategraph + 5000, count, slot);
        }

        private unsafe void agedist(double* data, int count, int slot)
        {
            this.drawgraph(data, this.ultimategraph + 6000, count, slot);
        }

        // Draws count points of y against x, scaled to the slot's picture, with y's range on it.
        private unsafe void drawgraph(double* x, double* y, int count, int slot)
        {
            // Slot 0 draws on pictureBox2 and any other slot on pictureBox1.
            PictureBox box = (slot == 0) ? this.pictureBox2 : this.pictureBox1;
            double ymin = y[0];
            double ymax = y[0];
            for (int i = 1; i < count; i++)
            {
                ymin = Math.Min(ymin, y[i]);
                ymax = Math.Max(ymax, y[i]);
            }
            // A span under 1 counts as 1, and y's span has a tiny floor so a flat series does not
            // divide by zero; its points all sit on the top line.
            double xspan = Math.Max(x[count - 1] - x[0], 1.0);
            double yspan = Math.Max(ymax - ymin, 1E-09);
            Bitmap bitmap = new Bitmap(box.Width, box.Height);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            PointF[] points = new PointF[count];
            for (int i = 0; i < count; i++)
            {
                // x maps to 0 to Width-1, and y is flipped so ymax lands at pixel 20 and ymin at
                // Height-1, leaving the top 20 pixels for the label. Example: Height 221, ymin 0,
                // ymax 10 and y 5 give 5/10*200+20 = 120.
                points[i] = new PointF((float)((x[i] - x[0]) / xspan * (box.Width - 1)), (float)((ymax - y[i]) / yspan * (box.Height - 21) + 20.0));
            }
            for (int i = 1; i < count; i++)
            {
                graphics.DrawLine(Pens.Blue, points[i - 1], points[i]);
            }
            graphics.DrawString("y: " + ymin + " to " + ymax, this.Font, Brushes.Black, 2f, 2f);
            graphics.Dispose();
            // Only the swap runs on the UI thread; the old image is disposed after it is replaced,
            // so the box never holds a disposed bitmap.
            this.Invoke(new MethodInvoker(delegate
            {
                Image image = box.Image;
                box.Image = bitmap;
                if (image != null)
                {
                    image.Dispose();
                }
            }));
        }
    }
}
