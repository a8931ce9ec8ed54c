/*
 * Adds a NoteBook tool button that opens a text window and uploads the note when the text box
 * loses focus. The uploaded field remembers the last text sent, so leaving the box without a
 * change sends nothing. Closing the window by hand only hides it, which keeps the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace M_NoteBook
{
    /// <summary>
    /// 笔记本模块：按钮打开笔记窗口
    /// </summary>
    public class NoteBook : ToolStripButton
    {
        #region 公共变量
        public event UploadDataHandle UploadData;
        internal Form NoteForm = new Form() { Text = "NoteBook", Size = new Size(500, 400) };
        internal TextBox NoteText = new TextBox() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        /// <summary>
        /// 上次上传的文本
        /// </summary>
        private string uploaded = "";
        #endregion

        public NoteBook() : base("NoteBook")
        {
            NoteText.LostFocus += new EventHandler(NoteText_LostFocus);
            NoteForm.Controls.Add(NoteText);
            NoteForm.FormClosing += new FormClosingEventHandler(NoteForm_FormClosing);
            Click += new EventHandler(NoteBook_Click);
        }

        #region 自定义函数
        /// <summary>
        /// 离开笔记时上传改动的文本
        /// </summary>
        private void NoteText_LostFocus(object sender, EventArgs e)
        {
            // The check compares against the last upload, not a dirty flag, so editing and then
            // restoring the same text sends nothing. The first upload happens once the text
            // differs from the empty start.
            if (NoteText.Text == uploaded) return;
            uploaded = NoteText.Text;
            UploadData?.Invoke("NoteBook", uploaded);
        }
        private void NoteBook_Click(object sender, EventArgs e)
        {
            NoteForm.Show();
            NoteForm.Activate();
        }
        private void NoteForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            NoteForm.Hide();
        }
        #endregion
    }

    /// <summary>
    /// 上传数据到网页
    /// </summary>
    public delegate void UploadDataHandle(string forwhat, string datainfo);
}
