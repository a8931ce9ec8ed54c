/*
 * Edits the cloud settings and shows a timestamped cloud log. The boxes start from Info's cloud,
 * groupkey and groupcode entries. Only Update copies the current values into CloudCore and then
 * raises UpdateWorkspace, so typing alone changes nothing there. A close by the user only hides
 * the window, so the log survives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Infos;

namespace M_Cloud
{
    /// <summary>
    /// 云服务窗口：云服务地址、组密钥与组代码，以及云服务日志
    /// </summary>
    public class CloudForm : Form
    {
        #region 公共变量
        public TextBox Cloud = new TextBox();
        public TextBox GroupKey = new TextBox();
        /// <summary>
        /// 组代码（在密码框中编辑）
        /// </summary>
        public string groupCode;
        private TextBox groupCodeBox = new TextBox() { UseSystemPasswordChar = true };
        private Button updateButton = new Button() { Text = "Update" };
        public TextBox textlog = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        public event UpdateWorkspaceHandle UpdateWorkspace;
        #endregion

        public CloudForm()
        {
            Text = "Cloud";
            Size = new Size(700, 450);
            // These keys must exist in the Info section, or the indexer throws
            // KeyNotFoundException during construction.
            Cloud.Text = Info.InfoList["cloud"];
            GroupKey.Text = Info.InfoList["groupkey"];
            groupCode = Info.InfoList["groupcode"];
            groupCodeBox.Text = groupCode;
            groupCodeBox.TextChanged += new EventHandler(GroupCodeBox_TextChanged);
            updateButton.Click += new EventHandler(UpdateButton_Click);

            Panel panel = new Panel() { Dock = DockStyle.Top, Height = 100 };
            string[] names = { "Cloud", "GroupKey", "GroupCode" };
            // Each row is 30 pixels high, so for i = 2 the GroupCode box sits at y 70 and its
            // label at y 73, three pixels lower so the text lines up.
            TextBox[] boxes = { Cloud, GroupKey, groupCodeBox };
            for (int i = 0; i < boxes.Length; i++)
            {
                panel.Controls.Add(new Label() { Text = names[i], Location = new Point(10, 13 + i * 30), AutoSize = true });
                boxes[i].Location = new Point(100, 10 + i * 30);
                boxes[i].Width = 300;
                panel.Controls.Add(boxes[i]);
            }
            updateButton.Location = new Point(420, 68);
            panel.Controls.Add(updateButton);
            Controls.Add(textlog);
            Controls.Add(panel);
            FormClosing += new FormClosingEventHandler(CloudForm_FormClosing);
            // Creating the handle now lets ShowMsg's InvokeRequired and BeginInvoke work from
            // other threads before the form is first shown.
            CreateHandle();
        }

        /// <summary>
        /// 日志追加一行（可在任意线程调用）
        /// </summary>
        public void ShowMsg(object msg)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the append and returns at once, so a background caller does
                // not wait for the UI thread.
                BeginInvoke(new ShowMsgHandle(ShowMsg), msg);
                return;
            }
            textlog.AppendText(DateTime.Now.ToString() + ":  " + msg + "\r\n");
        }

        #region 自定义函数
        private void GroupCodeBox_TextChanged(object sender, EventArgs e)
        {
            groupCode = groupCodeBox.Text;
        }
        private void UpdateButton_Click(object sender, EventArgs e)
        {
            CloudCore.CloudName = Cloud.Text;
            CloudCore.GroupKey = GroupKey.Text;
            CloudCore.GroupCode = groupCode;
            UpdateWorkspace?.Invoke();
        }
        private void CloudForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Other reasons, such as application exit, let the form really close.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        }
        #endregion
    }
}
