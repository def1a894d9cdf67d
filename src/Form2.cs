/*
 * Runs a simulation from native memory through Module1 and shows two chosen graphs of its results
 * in a Windows Forms window. The detailed constructor builds a Town, allocates a zeroed graph
 * buffer and a 1000-entry x-axis array, and then creates the controls. The Start button reads the
 * speed scroll bar and both combo-box choices and starts a thread on ThreadProcSafe. The round box
 * is updated through SetText, and runner sends each chosen graph index to its drawing method for
 * slot 0 or 1. Closing the form clears stop, waits for the latest thread, and then frees the Town
 * and both arrays.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace std {
    /// <summary>
    /// The struct is 28 bytes. Offset 0 holds the characters in place while capacity is below 8;
    /// otherwise it holds a heap pointer, which is how Destroy reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct StringBuffer {
        public unsafe static void Construct(StringBuffer* buffer, StringBuffer* source) {
            // The buffer is put in its empty state: capacity field (offset 20) = 7, length (offset
            // 16) = 0, and the first character cleared. The assign call that follows then fills it
            // from source.
            *(int*)((nint)buffer + 20) = 7;
            *(int*)((nint)buffer + 16) = 0;
            *(short*)buffer = 0;
            Module1.assign(buffer, source, 0u, uint.MaxValue);
        }

        /// <summary>
        /// The block at offset 0 is freed only when capacity is 8 or more. The reset that follows
        /// puts capacity back to 7, so a second Destroy frees nothing.
        /// </summary>
        public unsafe static void Destroy(StringBuffer* buffer) {
            if (8u <= (uint)*(int*)((nint)buffer + 20)) {
                Module1.delete(*(void**)buffer);
            }
            *(int*)((nint)buffer + 20) = 7;
            *(int*)((nint)buffer + 16) = 0;
            *(short*)buffer = 0;
        }
    }
    internal struct ScratchType {
        public unsafe static void Initialize(ScratchType* a, ScratchType* e) {
        }
    }
    internal struct MarkerType {
        public unsafe static void Reset(MarkerType* a, MarkerType* e) {
        }
    }
}
namespace BARGAME
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// SetText uses this signature to queue itself onto the UI thread.
        /// </summary>
        public delegate void SetTextDelegate(string text);

        public string filename;

        /// <summary>
        /// Native array of 1000 doubles holding 0.0 to 999.0. It is freed when the form closes.
        /// </summary>
        public unsafe double* datax;

        public int numbars;

        /// <summary>
        /// Stays null if the 60-byte allocation returned null or if the parameterless constructor
        /// was used.
        /// </summary>
        public unsafe Town* town;

        /// <summary>
        /// Set at each Start as (100 - Value) * 10. The initial Value of 91 gives 90.
        /// </summary>
        public int sleepytime;

        /// <summary>
        /// Index from the first combo box, drawn in slot 0 by runner. Index 0 is the (N/A) entry.
        /// </summary>
        public int selectedindex1;

        public int selectedindex2;

        /// <summary>
        /// Start sets this to 1; Pause and closing the form set it to 0.
        /// </summary>
        public int stop;

        /// <summary>
        /// 68480 bytes, which is 8560 doubles, all zeroed in the detailed constructor.
        /// </summary>
        public unsafe double* ultimategraph;

        public unsafe pass_graph* PassGraph;

        public int turn;

        /// <summary>
        /// Holds the most recently started thread. It is null until the first Start, so FormClosed
        /// skips the join in that case.
        /// </summary>
        public Thread backendthread;

        private Label label3;

        private Label label4;

        private TextBox textBox1;

        private Label label5;

        private Button button2;

        private Label label2;

        private Label label1;

        private ComboBox comboBox2;

        private ComboBox comboBox1;

        private HScrollBar hScrollBar1;

        private HelpProvider helpProvider1;

        private PictureBox pictureBox2;

        private PictureBox pictureBox1;

        private IContainer components;

        public unsafe Form2(double numagents, int numbars1, int* barcap, bool ispercentcap, int grpsize, int avgage, int alpha, string outputname)
        {
            this.numbars = numbars1;
            bool flag = false;
            try
            {
                // The 60 bytes are allocated first and handed to constructtown; if it throws, flag2
                // stays false and the finally block frees the block so it does not leak.
                Town* ptr = (Town*)Module1.@new(60u);
                bool flag2 = false;
                Town* ptr2;
                try
                {
                    if (ptr != null)
                    {
                        // numagents is cast to int here, so any fraction is cut off.
                        ptr2 = Module1.constructtown(ptr, numbars1, (int)numagents, barcap, ispercentcap, grpsize, avgage, alpha);
                        flag2 = true;
                    }
                    else
                    {
                        ptr2 = null;
                        flag2 = true;
                    }
                }
                finally
                {
                    if (!flag2)
                    {
                        Module1.delete((void*)ptr);
                    }
                }
                // town is assigned only after the inner finally, so a throw in constructtown never
                // stores a pointer to freed memory.
                this.town = ptr2;
                this.ultimategraph = (double*)Module1.newarray(68480u);
                // num counts bytes in steps of 8, so 68480 / 8 = 8560 doubles are cleared.
                int num = 0;
                do
                {
                    *(double*)((long)this.ultimategraph + (long)num) = 0.0;
                    num += 8;
                }
                while (num < 68480);
                this.filename = outputname;
                this.datax = (double*)Module1.newarray(8000u);
                // Each entry holds its own index: datax[0] = 0.0 up to datax[999] = 999.0.
                int num2 = 0;
                do
                {
                    *(double*)(num2 * 8 + (long)this.datax) = (double)num2;
                    num2++;
                }
                while (num2 < 1000);
                this.InitializeComponent();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Builds only the controls. town and both arrays stay null.
        /// </summary>
        public Form2()
        {
            bool flag = false;
            try
            {
                this.InitializeComponent();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// The switch key is each combo index minus 1. Index 0 (N/A) and -1 (nothing chosen) fall
        /// to default and draw nothing. bardist gets numbars points, agedist 100 and the others
        /// 1000. For example, selectedindex1 = 5 gives case 4, which calls bardist(data, numbars,
        /// 0).
        /// </summary>
        private unsafe void runner(double* data)
        {
            switch (this.selectedindex1 - 1)
            {
                case 0:
                    this.winningbars(data, 1000, 0);
                    break;
                case 1:
                    this.winners(data, 1000, 0);
                    break;
                case 2:
                    this.avgstratscores(data, 1000, 0);
                    break;
                case 3:
                    this.beststrat(data, 1000, 0);
                    break;
                case 4:
                    this.bardist(data, this.numbars, 0);
                    break;
                case 5:
                    this.numdeaths(data, 1000, 0);
                    break;
                case 6:
                    this.agedist(data, 100, 0);
                    break;
                default:
                    break;
            }
            switch (this.selectedindex2 - 1)
            {
                case 0:
                    this.winningbars(data, 1000, 1);
                    break;
                case 1:
                    this.winners(data, 1000, 1);
                    break;
                case 2:
                    this.avgstratscores(data, 1000, 1);
                    break;
                case 3:
                    this.beststrat(data, 1000, 1);
                    break;
                case 4:
                    this.bardist(data, this.numbars, 1);
                    break;
                case 5:
                    this.numdeaths(data, 1000, 1);
                    break;
                case 6:
                    this.agedist(data, 100, 1);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The attribute lets this method see corrupted-state exceptions. When disposing is true,
        /// base.Dispose(true) still runs if components.Dispose throws. Native memory is freed in
        /// Form2_FormClosed, not here.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (this.components != null)
                    {
                        this.components.Dispose();
                    }
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Both combo boxes list the same eight items in the order runner expects, so entry n
        /// reaches case n - 1. The scroll bar starts at 91, and FormClosed is wired to
        /// Form2_FormClosed.
        /// </summary>
        private void InitializeComponent()
        {
            this.button2 = new Button();
            this.label2 = new Label();
            this.label1 = new Label();
            this.comboBox2 = new ComboBox();
            this.comboBox1 = new ComboBox();
            this.hScrollBar1 = new HScrollBar();
            this.helpProvider1 = new HelpProvider();
            this.pictureBox2 = new PictureBox();
            this.pictureBox1 = new PictureBox();
            this.label3 = new Label();
            this.label4 = new Label();
            this.textBox1 = new TextBox();
            this.label5 = new Label();
            ((ISupportInitialize)this.pictureBox2).BeginInit();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            base.SuspendLayout();
            this.button2.Font = new Font("Arial", 14.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button2.ForeColor = Color.Red;
            this.button2.Location = new Point(14, 9);
            this.button2.Name = "button2";
            this.button2.Size = new Size(186, 42);
            this.button2.TabIndex = 18;
            this.button2.Text = "Start simulation";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += this.button2_Click;
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.label2.Location = new Point(431, 585);
            this.label2.Name = "label2";
            this.label2.Size = new Size(151, 20);
            this.label2.TabIndex = 16;
            this.label2.Text = "Speed Per Round";
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 14f, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.label1.Location = new Point(463, 27);
            this.label1.Name = "label1";
            this.label1.Size = new Size(77, 24);
            this.label1.TabIndex = 15;
            this.label1.Text = "Graphs";
            this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Items.AddRange(new object[]
            {
                "(N/A)",
                "Number of Bars that Won",
                "Number of Winners",
                "Average Score of All Strategies",
                "Best Strategy's Score",
                "Wins per Bar",
                "Number of Deaths",
                "Age Distribution"
            });
            this.comboBox2.Location = new Point(516, 62);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new Size(480, 21);
            this.comboBox2.TabIndex = 14;
            this.comboBox2.SelectedIndexChanged += this.ComboBox2_SelectedIndexChanged;
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[]
            {
                "(N/A)",
                "Number of Bars that Won",
                "Number of Winners",
                "Average Score of All Strategies",
                "Best Strategy's Score",
                "Wins per Bar",
                "Number of Deaths",
                "Age Distribution"
            });
            this.comboBox1.Location = new Point(14, 62);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(480, 21);
            this.comboBox1.TabIndex = 13;
            this.comboBox1.SelectedIndexChanged += this.ComboBox1_SelectedIndexChanged;
            this.hScrollBar1.Location = new Point(14, 605);
            this.hScrollBar1.Name = "hScrollBar1";
            this.hScrollBar1.Size = new Size(985, 32);
            this.hScrollBar1.TabIndex = 12;
            this.hScrollBar1.Value = 91;
            this.helpProvider1.HelpNamespace = "C:\\Users\\Caltavel\\Documents\\Visual Studio 2010\\Projects\\BARGAME\\BARGAMEhelp.CHM";
            this.pictureBox2.ImageLocation = "";
            this.pictureBox2.Location = new Point(14, 89);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(480, 480);
            this.pictureBox2.TabIndex = 20;
            this.pictureBox2.TabStop = false;
            this.pictureBox1.ImageLocation = "";
            this.pictureBox1.Location = new Point(516, 89);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(480, 480);
            this.pictureBox1.TabIndex = 21;
            this.pictureBox1.TabStop = false;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(963, 589);
            this.label3.Name = "label3";
            this.label3.Size = new Size(36, 13);
            this.label3.TabIndex = 22;
            this.label3.Text = "Faster";
            this.label4.AutoSize = true;
            this.label4.Location = new Point(14, 589);
            this.label4.Name = "label4";
            this.label4.Size = new Size(39, 13);
            this.label4.TabIndex = 23;
            this.label4.Text = "Slower";
            this.textBox1.Enabled = false;
            this.textBox1.Location = new Point(762, 31);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(100, 20);
            this.textBox1.TabIndex = 25;
            this.label5.AutoSize = true;
            this.label5.Location = new Point(704, 34);
            this.label5.Name = "label5";
            this.label5.Size = new Size(52, 13);
            this.label5.TabIndex = 26;
            this.label5.Text = "Round #:";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(1008, 646);
            base.Controls.Add(this.label5);
            base.Controls.Add(this.textBox1);
            base.Controls.Add(this.label4);
            base.Controls.Add(this.label3);
            base.Controls.Add(this.pictureBox1);
            base.Controls.Add(this.pictureBox2);
            base.Controls.Add(this.button2);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.comboBox2);
            base.Controls.Add(this.comboBox1);
            base.Controls.Add(this.hScrollBar1);
            base.HelpButton = true;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "Form2";
            this.helpProvider1.SetShowHelp(this, true);
            base.Text = "B.A.R.G.A.M.E.";
            base.FormClosed += new FormClosedEventHandler(this.Form2_FormClosed);
            ((ISupportInitialize)this.pictureBox2).EndInit();
            ((ISupportInitialize)this.pictureBox1).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // The button text serves as the run state, so changing "Start simulation" here or in
            // the designer breaks the toggle.
            if (this.button2.Text == "Start simulation")
            {
                this.button2.Text = "Pause simulation";
                this.stop = 1;
                // With the default Maximum of 100 and LargeChange of 10, the user can reach Values
                // 0 to 91, which gives sleepytime 1000 down to 90.
                this.sleepytime = (100 - this.hScrollBar1.Value) * 10;
                // Both choices are read again here in case the change events have not stored them
                // yet.
                this.selectedindex1 = this.comboBox1.SelectedIndex;
                this.selectedindex2 = this.comboBox2.SelectedIndex;
                ThreadStart start = new ThreadStart(this.ThreadProcSafe);
                // A new thread is started on each Start click. Pause only sets stop to 0; an old
                // thread ends at its next round, as it is no longer backendthread.
                Thread thread = new Thread(start);
                this.backendthread = thread;
                thread.Start();
                return;
            }
            this.button2.Text = "Start simulation";
            this.stop = 0;
        }

        private void ComboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Updated at once, so a change made while running reaches runner on its next call.
            this.selectedindex1 = this.comboBox1.SelectedIndex;
        }

        private void ComboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.selectedindex2 = this.comboBox2.SelectedIndex;
        }

        private unsafe void Form2_FormClosed(object sender, FormClosedEventArgs e)
        {
            // stop is cleared, and the background loop waited for, before town is freed. Events
            // are pumped meanwhile, so the loop's Invoke calls can finish.
            this.stop = 0;
            // Only the thread in backendthread is waited for. Any earlier thread started by
            // another Start click is not joined.
            while (this.backendthread != null && !this.backendthread.Join(10))
            {
                Application.DoEvents();
            }
            Town* ptr = this.town;
            if (ptr != null)
            {
                // destroytown runs on the Town before delete frees its memory; the two calls must
                // keep this order.
                Module1.destroytown(ptr);
                Module1.delete((void*)ptr);
            }
            Module1.deletearray((void*)this.ultimategraph);
            Module1.deletearray((void*)this.datax);
        }

        /// <summary>
        /// StringToHGlobalAnsi makes a null-terminated ANSI copy, and the loop moves ptr2 to the
        /// terminator. For example, "abc" gives num = 3. An empty string leaves ptr2 at ptr, so num
        /// is 0.
        /// </summary>
        private unsafe void MarshalString(string s, std.AnsiString* os)
        {
            sbyte* ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s).ToPointer();
            sbyte* ptr2 = ptr;
            if (*ptr != 0)
            {
                do
                {
                    ptr2 = ptr2 + 1;
                }
                while (*ptr2 != 0);
            }
            int num = (int)(ptr2 - ptr);
            // The length passes without the terminator; the HGlobal copy is freed right after, so
            // assign must not keep the pointer.
            Module1.assign(os, ptr, (uint)num);
            IntPtr intPtr = new IntPtr((void*)ptr);
            Marshal.FreeHGlobal(intPtr);
        }

        private void SetText(string text)
        {
            // Off the UI thread, Invoke runs SetText again on the UI thread and blocks the caller
            // until textBox1 is set. On the UI thread the text is set directly.
            if (this.textBox1.InvokeRequired)
            {
                Form2.SetTextDelegate method = new Form2.SetTextDelegate(this.SetText);
                this.Invoke(method, new object[]
                {
                    text
                });
                return;
            }
            this.textBox1.Text = text;
        }
    }
}
