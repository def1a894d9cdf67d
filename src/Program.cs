using System;
using System.Windows.Forms;

namespace BARGAME
{
    internal static class Program
    {
        // Arguments, in Form2's order: agents, bars, capacities (comma-separated), capacities in
        // percent (true/false), group size, average age, alpha, output file name.
        [STAThread]
        private unsafe static void Main(string[] args)
        {
            string[] caps = args[2].Split(',');
            int* barcap = stackalloc int[caps.Length];
            for (int i = 0; i < caps.Length; i++)
            {
                barcap[i] = int.Parse(caps[i]);
            }
            Application.Run(new Form2(double.Parse(args[0]), int.Parse(args[1]), barcap, bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]), args[7]));
        }
    }
}
