/*
 * Shows a small waiting dialog, runs the update once it is on screen, then closes.
 */
using System;
using System.Windows.Forms;

namespace update {
    public partial class Form1 : Form {
        public Form1() {
            InitializeComponent();
        }

        /// <summary>
        /// 画面を表示してからアップデートを行い、終了する
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e) {
            // Lets the label paint before the blocking update calls.
            Application.DoEvents();
            Program.initialize();
            Program.doUpdate();
            this.Close();
        }
    }
}
