/*
 * Starts the program: it loads the configuration, builds the main window and the DataTable and
 * NoteBook modules, hands them to Cloud, and adds their buttons to the main tool strip before the
 * message loop runs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Infos;
using M_Cloud;

namespace Form_com
{
    static class Program
    {
        /// <summary>
        /// 程序入口：读取配置，创建主窗口与各模块并连接
        /// </summary>
        /// <param name="args">args[0]：配置文件路径，缺省为 exe 旁的 Info.xml</param>
        [STAThread]
        public static void Main(string[] args)
        {
            // Info is loaded before any form is built, because ConfigFileForm's constructor, run
            // inside MainForm1's, already shows Info.InfoXml.
            Info.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Info.xml"));
            Application.EnableVisualStyles();
            MainForm1 mainForm = new MainForm1();
            M_DataTable.DataTableButton dataTableButton = new M_DataTable.DataTableButton();
            M_NoteBook.NoteBook noteBook = new M_NoteBook.NoteBook();
            Cloud cloud = new Cloud(mainForm, dataTableButton, noteBook);
            cloud.ConfigFileForm = mainForm.ConfigFileForm;
            mainForm.ToolStrip.Items.AddRange(new ToolStripItem[] { dataTableButton, noteBook, cloud.CloudButton });
            Application.Run(mainForm);
        }
    }
}
