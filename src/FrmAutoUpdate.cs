/*
 * Runs a hidden updater window that reads an argument passed on the command line, fetches an XML
 * update list and works out which files to download. The window stays invisible (opacity 0) and
 * closes itself if there are no arguments, the list can't be fetched or the versions match.
 * Otherwise it shows the window, and the button is enabled only when the server version is higher.
 * A click downloads each listed file through a temp file into the application folder, then either
 * starts the application and closes or lists the failures. DownFileList is shared state:
 * CheckDownFile fills it, and DownAppFileMain replaces it with only the names that failed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;


namespace UpdateApp
{
    public class FrmAutoUpdate : Form
    {
        public FrmAutoUpdate(string[] pArgs)
        {
            InitializeComponent();
            Args = pArgs;
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmAutoUpdate));
            this.Lbl_Version1 = new System.Windows.Forms.Label();
            this.Lbl_Version2 = new System.Windows.Forms.Label();
            this.Grp_Version = new System.Windows.Forms.GroupBox();
            this.Lbl_Down = new System.Windows.Forms.Label();
            this.Pro_Bar = new System.Windows.Forms.ProgressBar();
            this.Btn_Update = new System.Windows.Forms.Button();
            this.Grp_Version.SuspendLayout();
            this.SuspendLayout();
            // 
            // Lbl_Version1
            // 
            this.Lbl_Version1.AutoSize = true;
            this.Lbl_Version1.Location = new System.Drawing.Point(9, 21);
            this.Lbl_Version1.Name = "Lbl_Version1";
            this.Lbl_Version1.Size = new System.Drawing.Size(68, 17);
            this.Lbl_Version1.TabIndex = 1;
            this.Lbl_Version1.Text = "当前版本：";
            // 
            // Lbl_Version2
            // 
            this.Lbl_Version2.AutoSize = true;
            this.Lbl_Version2.Location = new System.Drawing.Point(9, 51);
            this.Lbl_Version2.Name = "Lbl_Version2";
            this.Lbl_Version2.Size = new System.Drawing.Size(68, 17);
            this.Lbl_Version2.TabIndex = 2;
            this.Lbl_Version2.Text = "最新版本：";
            // 
            // Grp_Version
            // 
            this.Grp_Version.Controls.Add(this.Lbl_Down);
            this.Grp_Version.Controls.Add(this.Pro_Bar);
            this.Grp_Version.Controls.Add(this.Lbl_Version1);
            this.Grp_Version.Controls.Add(this.Lbl_Version2);
            this.Grp_Version.Location = new System.Drawing.Point(3, 3);
            this.Grp_Version.Name = "Grp_Version";
            this.Grp_Version.Size = new System.Drawing.Size(388, 140);
            this.Grp_Version.TabIndex = 3;
            this.Grp_Version.TabStop = false;
            // 
            // Lbl_Down
            // 
            this.Lbl_Down.AutoSize = true;
            this.Lbl_Down.Location = new System.Drawing.Point(9, 81);
            this.Lbl_Down.Name = "Lbl_Down";
            this.Lbl_Down.Size = new System.Drawing.Size(68, 17);
            this.Lbl_Down.TabIndex = 4;
            this.Lbl_Down.Text = "下载文件：";
            this.Lbl_Down.Visible = false;
            // 
            // Pro_Bar
            // 
            this.Pro_Bar.Location = new System.Drawing.Point(11, 108);
            this.Pro_Bar.Name = "Pro_Bar";
            this.Pro_Bar.Size = new System.Drawing.Size(368, 20);
            this.Pro_Bar.TabIndex = 3;
            this.Pro_Bar.Visible = false;
            // 
            // Btn_Update
            // 
            this.Btn_Update.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.Btn_Update.Enabled = false;
            this.Btn_Update.Location = new System.Drawing.Point(302, 149);
            this.Btn_Update.Name = "Btn_Update";
            this.Btn_Update.Size = new System.Drawing.Size(80, 25);
            this.Btn_Update.TabIndex = 4;
            this.Btn_Update.Text = "开始升级";
            this.Btn_Update.UseVisualStyleBackColor = true;
            this.Btn_Update.Click += new System.EventHandler(this.Btn_Update_Click);
            // 
            // FrmAutoUpdate
            // 
            this.ClientSize = new System.Drawing.Size(394, 181);
            this.Controls.Add(this.Btn_Update);
            this.Controls.Add(this.Grp_Version);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "FrmAutoUpdate";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "软件更新";
            this.Load += new System.EventHandler(this.FrmAutoUpdate_Load);
            this.Grp_Version.ResumeLayout(false);
            this.Grp_Version.PerformLayout();
            this.ResumeLayout(false);

        }

      
        private Button Btn_Update;
        private GroupBox Grp_Version;
        private Label Lbl_Down;
        private Label Lbl_Version1;
        private Label Lbl_Version2;
        private ProgressBar Pro_Bar;

        public string AppFile = "";
        public string AppName = "";
        public string AppPath = "";
        public string[] Args = null;
        private IContainer components = null;
        public List<string> DownFileList = new List<string>();
        /// <summary>
        /// Default base address; FrmAutoUpdate_Load replaces it with the fourth argument field
        /// before any request is made.
        /// </summary>
        public string ServerUrl = "http://203.0.113.10/Update/GARVERIA/";
        public string Version1 ="1.0.0.0";
        public string Version2 = "";
        public XmlDocument XmlConfigurationStatus;
        private void Btn_Update_Click(object sender, EventArgs e)
        {
            try
            {
                // Disabled first because DownAppFile pumps messages with Application.DoEvents, so
                // a second click could otherwise start another pass while one is running.
                Btn_Update.Enabled = false;
                Lbl_Down.Visible = Pro_Bar.Visible = true;
                //下载所有需要更新的文件
                if (DownAppFileMain())
                {
                    //启动应用程序
                    System.Diagnostics.Process.Start(AppFile);
                    //退出更新程序
                    Close();
                }
                else
                {
                    //文件更新失败
                    string ErrorStrs = "";
                    // At this point DownFileList holds only the names that failed, since
                    // DownAppFileMain replaced the full list.
                    foreach (string tempStr in DownFileList)
                    {
                        ErrorStrs += "\r\n" + tempStr;
                    }
                    MessageBox.Show(string.Format("没有成功下载的文件：{0}", ErrorStrs), Text);
                    Lbl_Down.Visible = Pro_Bar.Visible = false;
                    // Re-enabled so the user can retry, and a retry covers only the failed files.
                    Btn_Update.Enabled = true;
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// 获取需要下载的文件列表
        /// </summary>
        /// <param name="pNode"></param>
        private void CheckDownFile(XmlNode pNode)
        {
            DownFileList.Clear();
            // Each child needs FileName and Replace attributes. A file is queued if Replace parses
            // as true, or if it is missing under AppPath. For example, Replace="false" with the
            // file already present means it is skipped.
            foreach (XmlNode tempNode in pNode.ChildNodes)
            {
                String vFileName = tempNode.Attributes["FileName"].Value;
                bool vIsReplace = Convert.ToBoolean(tempNode.Attributes["Replace"].Value);
                String vPath = AppPath + "\\" + vFileName;
                if (vIsReplace || !File.Exists(vPath))
                    DownFileList.Add(vFileName);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 下载服务器的指定文件到指定目录
        /// </summary>
        /// <param name="pFileName">自动更新服务器下的路径文件名称</param>
        private bool DownAppFile(string pFileName)
        {
            bool vResults = false;
            Stream vFileStream = null;
            Stream vStream = null;
            HttpWebResponse vHttpWebResponse = null;
            string vFileName = "";
            string vLocalFileName = "";
            try
            {
                //设置进度条等内容
                Lbl_Down.Visible = Pro_Bar.Visible = true;
                Lbl_Down.Text = string.Format("下载文件：{0}", pFileName);
                // The file name may contain subfolders, and it keeps them under AppPath.
                vFileName = AppPath + "\\" + pFileName;
                // A name such as ..\other\a.exe resolves outside AppPath, so it returns false
                // without any request.
                if (!IsInAppPath(vFileName))
                    return vResults;
                // The temp copy uses only the bare file name, so sub\a.dll and a.dll share one
                // temp path. A stale copy is removed first.
                vLocalFileName = System.IO.Path.GetTempPath() + System.IO.Path.GetFileName(pFileName);
                //删除临时文件
                if (File.Exists(vLocalFileName))
                    File.Delete(vLocalFileName);

                // File URLs append the name directly to ServerUrl with no separator added.
                HttpWebRequest vHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(ServerUrl + pFileName);
                vHttpWebResponse = (HttpWebResponse)vHttpWebRequest.GetResponse();

                int vFileLength = (int)(vHttpWebResponse.ContentLength);//文件长度
                // ContentLength is -1 when the server sends no length. The clamp makes Maximum 0,
                // and the Math.Min below then keeps Value at 0, so the assignment never exceeds
                // the bar's range.
                Pro_Bar.Maximum = Math.Max(vFileLength, 0);

                vStream = vHttpWebResponse.GetResponseStream();
                vFileStream = new FileStream(vLocalFileName, FileMode.Create);

                int vReadLength = 0;
                int vReadCount = 0;
                byte[] Buffers = new byte[2048];

                vReadCount = vStream.Read(Buffers, 0, Buffers.Length);
                while (vReadCount > 0)
                {
                    vReadLength = vReadCount + vReadLength;
                    vFileStream.Write(Buffers, 0, vReadCount);

                    Pro_Bar.Value = Math.Min(vReadLength, Pro_Bar.Maximum);
                    vReadCount = vStream.Read(Buffers, 0, Buffers.Length);

                    // Lets the window repaint and the bar move, because the download runs on the
                    // UI thread.
                    Application.DoEvents();
                }

                // Closed before the copy so the temp file is no longer held open.
                vFileStream.Close();
                vStream.Close();
                vHttpWebResponse.Close();

               // 文件复制到指定目录
                string strdir = Path.GetDirectoryName(vFileName);
                if (!Directory.Exists(strdir))
                {
                    Directory.CreateDirectory(strdir);
                }
                // Overwrites an existing file. DownAppFileMain has already called KillAppFile for
                // this name before this runs.
                File.Copy(vLocalFileName, vFileName, true);
                File.Delete(vLocalFileName);
                vResults = true;
            }
            catch
            {
                // Any failure closes whatever was opened and removes the temp file. The inner
                // catch ignores deletion errors so the result stays false.
                if (vFileStream != null) vFileStream.Close();
                if (vStream != null) vStream.Close();
                if (vHttpWebResponse != null) vHttpWebResponse.Close();
                try
                {
                    if (File.Exists(vLocalFileName)) File.Delete(vLocalFileName);//删除临时文件 
                }
                catch { }
            }
            return vResults;
        }

        /// <summary>
        /// 判断路径是否位于应用程序目录下
        /// </summary>
        private bool IsInAppPath(string pPath)
        {
            // The added backslash makes the prefix end in a separator, so C:\App2\x does not count
            // as inside a base of C:\App\. The match ignores case.
            string vBase = Path.GetFullPath(AppPath + "\\");
            string vFull = Path.GetFullPath(pPath);
            return vFull.StartsWith(vBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 下载所有文件列表
        /// </summary>
        /// <returns></returns>
        private bool DownAppFileMain()
        {
            List<string> vErrorList = new List<string>();
            // Keeps going after a failure. With three files where the second fails, DownFileList
            // becomes just that second name and the method returns false.
            for (int i = 0; i < DownFileList.Count; i++)
            {
                string vFileName = DownFileList[i];
                KillAppFile(vFileName);
                if (!DownAppFile(vFileName))
                {
                    vErrorList.Add(vFileName);
                }
            }
            DownFileList = vErrorList;
            return DownFileList.Count == 0;
        }

        /// <summary>
        /// 下载远程需要更新的文件列表
        /// </summary>
        /// <returns></returns>
        private bool DownUpdateList(string pUrl, ref XmlDocument pXmlDoc)
        {
            bool vResults = false;
            try
            {               
                string strContent = "";
                // Any failure in the request or in parsing the text ends in the empty catch, so
                // the caller just sees false.
                HttpHelper.GetResponse(ref strContent, pUrl, "GET", string.Empty, pUrl);
                pXmlDoc = new XmlDocument();
                pXmlDoc.LoadXml(strContent);
                vResults = true;
                
            }
            catch
            {
            }
            return vResults;
        }
        //显示窗体事件
        private void FrmAutoUpdate_Load(object sender, EventArgs e)
        {
            // Started without arguments, the updater closes without ever becoming visible.
            if (Args.Length == 0)
            {
                Close();
                return;
            }

            // Expects AppFile|AppName|CurrentVersion|ServerUrl in the first argument.
            string[] vArgList = Args[0].Split(new Char[] { '|' });
            AppFile = vArgList[0];
            AppPath = Path.GetDirectoryName(AppFile);
            AppName = vArgList[1];
            Version1 = vArgList[2];
            ServerUrl = vArgList[3];
            Lbl_Version1.Text = Lbl_Version1.Text + Version1;

            // For AppName Foo this fetches FooUpdateList.xml under ServerUrl.
            string vUrl = ServerUrl + "/" + AppName + "UpdateList.xml";
            XmlDocument vXmlDoc = null;
            if (!DownUpdateList(vUrl, ref vXmlDoc))
            {
                Close();
                return;
            }
            // Expects AutoUpdater as the root, with a child named after AppName that carries
            // Version and an UpdateFileList element.
            XmlNode vRootNode = vXmlDoc.SelectSingleNode("AutoUpdater").SelectSingleNode(AppName);

            Version2 = vRootNode.Attributes["Version"].Value;
            if (Version2 == Version1)
            {
                Close();
                return;
            }
            
            //获取需要下载的文件列表
            CheckDownFile(vRootNode.SelectSingleNode("UpdateFileList"));
            Lbl_Version2.Text = Lbl_Version2.Text + Version2;
            Btn_Update.Enabled = new Version(Version2) > new Version(Version1);

            //延迟显示
            Opacity = 1;
        }


       

        /// <summary>
        /// 关闭应用程序
        /// </summary>
        /// <param name="pFileName"></param>
        private void KillAppFile(string pFileName)
        {
           //结束应用程序自身的进程

            Process[] vProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(pFileName));
            // Matches on the name without its extension, so Foo.exe or Foo.dll both end every
            // running process named Foo.
            foreach (Process vProcess in vProcesses)
            {
                vProcess.Kill();
            }
        }
    }
}
