/*
 * Drives the form through its start/pause button. It checks that rounds advance, that each graph
 * list fills its own picture, and that pausing and closing stop the worker.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace BARGAME.Tests
{
    public class Form2Tests
    {
        /// <summary>
        /// Keeps the UI thread handling messages until the condition holds or ms elapses, since the
        /// worker's Invoke calls wait on this thread.
        /// </summary>
        private static void pump(Func<bool> until, int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
            }
        }

        [Fact]
        public unsafe void StartPlaysRoundsIntoTheChosenGraphsAndPauseOrCloseStopsThem()
        {
            int* barcap = stackalloc int[] { 60, 25, 15 };
            Form2 form = new Form2(100.0, 3, barcap, true, 5, 60, 20, "");
            form.Show();
            Button button = (Button)form.Controls["button2"];
            TextBox round = (TextBox)form.Controls["textBox1"];
            PictureBox left = (PictureBox)form.Controls["pictureBox2"];
            PictureBox right = (PictureBox)form.Controls["pictureBox1"];
            ((ComboBox)form.Controls["comboBox1"]).SelectedIndex = 2;
            button.PerformClick();
            pump(() => round.Text == "3", 20000);
            // The first list's choice is drawn on pictureBox2 (slot 0), while the second has drawn
            // nothing yet.
            Assert.NotNull(left.Image);
            Assert.Null(right.Image);
            button.PerformClick();
            ((ComboBox)form.Controls["comboBox2"]).SelectedIndex = 7;
            button.PerformClick();
            pump(() => round.Text == "6", 20000);
            Assert.NotNull(right.Image);
            button.PerformClick();
            pump(() => false, 500);
            string paused = round.Text;
            pump(() => false, 500);
            Assert.Equal(paused, round.Text);
            // A round already under the lock when pause was clicked may still finish, so the count
            // can be one past 6.
            Assert.InRange(int.Parse(paused), 6, 7);
            button.PerformClick();
            pump(() => round.Text != paused, 20000);
            form.Close();
            Assert.False(form.backendthread.IsAlive);
        }
    }
}
