/*
 * Adds a DataTable tool button that opens a grid bound to a DataTable. Web data tagged "DataTable"
 * replaces the whole table, and any cell edit serializes the whole table to JSON and raises
 * UploadData. Closing the window by hand only hides it, so the table stays.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace M_DataTable
{
    /// <summary>
    /// 数据表模块：按钮打开数据表窗口
    /// </summary>
    public class DataTableButton : ToolStripButton
    {
        #region 公共变量
        public event UploadDataHandle UploadData;
        internal Form DataTableForm = new Form() { Text = "DataTable", Size = new Size(600, 400) };
        internal DataGridView Grid = new DataGridView() { Dock = DockStyle.Fill };
        internal DataTable Table = new DataTable();
        #endregion

        public DataTableButton() : base("DataTable")
        {
            Grid.DataSource = Table;
            Grid.CellValueChanged += new DataGridViewCellEventHandler(Grid_CellValueChanged);
            DataTableForm.Controls.Add(Grid);
            DataTableForm.FormClosing += new FormClosingEventHandler(DataTableForm_FormClosing);
            Click += new EventHandler(DataTableButton_Click);
        }

        /// <summary>
        /// 网页发来的数据：forwhat 为 "DataTable" 时，data（行的 JSON 数组）载入数据表
        /// </summary>
        public void TextHandler(string forwhat, string data)
        {
            if (forwhat != "DataTable") return;
            if (Grid.InvokeRequired)
            {
                // Invoke blocks until the UI thread has loaded the table.
                Grid.Invoke(new MethodInvoker(() => TextHandler(forwhat, data)));
                return;
            }
            // Newtonsoft turns an array of row objects into columns named after their properties,
            // so [{"a":1}] gives one column a with one row. The new Table must be bound again,
            // since the grid still points at the old one.
            Table = JsonConvert.DeserializeObject<DataTable>(data);
            Grid.DataSource = Table;
        }

        #region 自定义函数
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Every edit sends the whole table, not just the changed cell.
            UploadData?.Invoke("DataTable", JsonConvert.SerializeObject(Table));
        }
        private void DataTableButton_Click(object sender, EventArgs e)
        {
            DataTableForm.Show();
            DataTableForm.Activate();
        }
        private void DataTableForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            DataTableForm.Hide();
        }
        #endregion
    }

    /// <summary>
    /// 上传数据到网页
    /// </summary>
    public delegate void UploadDataHandle(string forwhat, string datainfo);
}
