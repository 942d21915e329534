using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using mainWorkflow;
using utils;

namespace SpikeUI_Main
{
    /// <summary>
    /// Main window: the logo, the log box, the progress bar and the start/stop button. The workflow
    /// runs on a worker and posts its updates here through the *_exposed methods.
    /// </summary>
    public class MainCaller : Form
    {
        /// <summary>
        /// The open window, which the workflow thread posts its updates to.
        /// </summary>
        public static MainCaller mainCaller;

        #region controls
        private string args;
        private PictureBox pb_logo = new PictureBox();
        internal TextBox txt_log = new TextBox();
        internal ProgressBar progress_bar = new ProgressBar();
        internal Button bt_start_stop = new Button();
        private BackgroundWorker workflowWorker = new BackgroundWorker();
        #endregion

        /// <param name="args">the parameters passed to the AcroMon.exe, joined by spaces</param>
        public MainCaller(string args)
        {
            this.args = args;
            mainCaller = this;
            Text = "AcroMon";
            ClientSize = new Size(520, 420);
            pb_logo.Image = AcroMon_Main.Properties.Resources.Adobe_Logo;
            pb_logo.SizeMode = PictureBoxSizeMode.Zoom;
            pb_logo.SetBounds(10, 10, 500, 60);
            txt_log.Multiline = true;
            txt_log.ReadOnly = true;
            txt_log.ScrollBars = ScrollBars.Vertical;
            txt_log.SetBounds(10, 80, 500, 260);
            progress_bar.SetBounds(10, 350, 500, 20);
            bt_start_stop.Text = "Start Monitor";
            bt_start_stop.SetBounds(195, 380, 130, 30);
            bt_start_stop.Click += bt_start_stop_Click;
            Controls.AddRange(new Control[] { pb_logo, txt_log, progress_bar, bt_start_stop });
            workflowWorker.DoWork += (sender, e) => MainProgram.initProgram(this.args);
            workflowWorker.RunWorkerCompleted += (sender, e) =>
            {
                bt_start_stop.Text = "Start Monitor";
                bt_start_stop.Enabled = true;
            };
        }

        /// <summary>
        /// Start Monitor runs the workflow; Stop Monitor signals it once to stop the product.
        /// </summary>
        private void bt_start_stop_Click(object sender, EventArgs e)
        {
            // The button stays disabled until the workflow exposes it or completes, so the flag is
            // flipped only once.
            bt_start_stop.Enabled = false;
            if (workflowWorker.IsBusy)
            {
                utilityfunctions.toggleKillAcro();
            }
            else
            {
                workflowWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Turn the button into Stop Monitor and let it be pressed.
        /// </summary>
        public void bt_expose_start_stop_button()
        {
            bt_start_stop.Text = "Stop Monitor";
            bt_start_stop.Enabled = true;
        }

        /// <summary>
        /// Append the workflow's last message to the log box as one line.
        /// </summary>
        public void txt_log_exposed()
        {
            txt_log.AppendText(utilityfunctions.log_textbox + Environment.NewLine);
        }

        /// <summary>
        /// Show the workflow's progress value on the bar.
        /// </summary>
        public void progress_bar_exposed()
        {
            progress_bar.Value = utilityfunctions.progressValue;
        }
    }
}
