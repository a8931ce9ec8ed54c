/*
 * Builds the main window: a tool strip with Run and Stop, and the configuration view embedded as a
 * child that fills the rest. Both buttons go through SetRunning, which keeps IsRunning in step,
 * keeps the two buttons' enabled states opposite, and then raises RunningStateChange so other
 * modules can follow. Program adds further module buttons to the public ToolStrip after
 * construction.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Form_com
{
    /// <summary>
    /// 主窗口：运行/停止，工具栏上放各模块按钮，内嵌配置视图
    /// </summary>
    public class MainForm1 : Form
    {
        #region 公共变量
        public ToolStrip ToolStrip = new ToolStrip();
        public ToolStripButton RunButton = new ToolStripButton("Run");
        public ToolStripButton StopButton = new ToolStripButton("Stop") { Enabled = false };
        public ConfigFileForm ConfigFileForm = new ConfigFileForm();
        /// <summary>
        /// 是否正在运行
        /// </summary>
        public bool IsRunning;
        public event RunningStateChangeHandle RunningStateChange;
        #endregion

        public MainForm1()
        {
            Text = "M-Agents";
            Size = new Size(900, 600);
            RunButton.Click += new EventHandler(RunButton_Click);
            StopButton.Click += new EventHandler(StopButton_Click);
            ToolStrip.Items.AddRange(new ToolStripItem[] { RunButton, StopButton });
            // A form can be placed inside another control only once TopLevel is false, and without
            // a border it reads as part of the window.
            ConfigFileForm.TopLevel = false;
            ConfigFileForm.FormBorderStyle = FormBorderStyle.None;
            ConfigFileForm.Dock = DockStyle.Fill;
            Controls.Add(ConfigFileForm);
            Controls.Add(ToolStrip);
            ConfigFileForm.Show();
        }

        #region 自定义函数
        private void RunButton_Click(object sender, EventArgs e)
        {
            SetRunning(true);
        }
        private void StopButton_Click(object sender, EventArgs e)
        {
            SetRunning(false);
        }
        private void SetRunning(bool isRunning)
        {
            IsRunning = isRunning;
            RunButton.Enabled = !isRunning;
            StopButton.Enabled = isRunning;
            // Raised after the fields are set, so a handler that reads IsRunning sees the new
            // value.
            RunningStateChange?.Invoke(isRunning);
        }
        #endregion
    }

    #region 委托定义
    /// <summary>
    /// 调用 AI
    /// </summary>
    public delegate Task<string> AIstart(string msg, string model, string privilege);
    /// <summary>
    /// 运行状态改变
    /// </summary>
    public delegate void RunningStateChangeHandle(bool isRunning);
    #endregion
}
