/*
 * Downloads one file over FTP with the given credentials, using binary and active mode. It streams
 * the file in 2 KB chunks to filePath\fileName and uses the folder of the executing assembly when
 * filePath is empty. On failure it closes any open streams and rethrows to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Reflection;

namespace UpdateApp
{
  
   
    class FtpWebHelp
    {
       
       public static void Download(string userId, string pwd, string ftpPath, string fileName,string filePath="") {
            FileStream outputStream = null;
            FtpWebResponse response = null;
            Stream ftpStream = null;
            try
            {
                // 读取FTP文件
                if (filePath == "")
                {
                    //获取该程序当前路径
                    filePath = getDllPath();
                }
                // The file name is appended directly to ftpPath, so ftpPath must end with a
                // separator.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(ftpPath + fileName));
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.UseBinary = true;
                request.Credentials = new NetworkCredential(userId, pwd);
                // Active mode means the server opens the data connection back to this machine.
                request.UsePassive = false;
                response = (FtpWebResponse)request.GetResponse();

                ftpStream = response.GetResponseStream();
                // FileMode.Create overwrites an existing local file of the same name.
                outputStream = new FileStream(filePath + "\\" + fileName, FileMode.Create);

                int bufferSize = 2048;
                int readCount;
                byte[] buffer = new byte[bufferSize];

                readCount = ftpStream.Read(buffer, 0, bufferSize);
                while (readCount > 0)
                {
                    outputStream.Write(buffer, 0, readCount);
                    readCount = ftpStream.Read(buffer, 0, bufferSize);
                }

                ftpStream.Close();
                outputStream.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                if (outputStream != null) outputStream.Close();
                if (ftpStream != null) ftpStream.Close();
                if (response != null) response.Close();
                throw ex;

            }
        }

        /// <summary>
        /// 获取当前Dll所在位置
        /// </summary>
        /// <returns></returns>
        public static string getDllPath(){
           return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
    
}
