/*
 * Shows the configuration XML held by Info as indented, read-only text and writes the document
 * back to the file Info loaded. Reset rebuilds Info's tables from the document in memory and
 * redraws, so it reflects changes made to Info.InfoXml rather than rereading the file.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Infos;

namespace Form_com
{
    /// <summary>
    /// 配置视图：显示 Info.xml，保存到配置文件
    /// </summary>
    public class ConfigFileForm : Form
    {
        #region 公共变量
        public Button saveButton = new Button() { Text = "Save", Dock = DockStyle.Bottom };
        private TextBox configText = new TextBox()
        {
            Multiline = true,
            ReadOnly = true,
            TabStop = false,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 9)
        };
        #endregion

        public ConfigFileForm()
        {
            Text = "Configuration";
            saveButton.Click += new EventHandler(SaveButton_Click);
            Controls.Add(configText);
            Controls.Add(saveButton);
            ShowConfig();
        }

        #region 自定义函数
        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Saves the document in memory, not the text box, which is read-only, so only changes
            // made to Info.InfoXml elsewhere reach the file.
            Info.InfoXml.Save(Info.InfoFilePath);
        }

        /// <summary>
        /// 从 Info.InfoXml 重新读取配置并刷新显示（可在任意线程调用）
        /// </summary>
        public void Reset()
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(Reset));
                return;
            }
            Info.Reset();
            ShowConfig();
        }

        private void ShowConfig()
        {
            // Round-tripping through XDocument.ToString gives indented XML for display.
            configText.Text = XDocument.Parse(Info.InfoXml.OuterXml).ToString();
        }
        #endregion
    }
}
