/*
 * Downloads one URL to a local file while showing a small progress window, all inside the
 * constructor. Data is read in 1 KB chunks and written to filename plus ".tmp", with the bar and
 * label updated after each chunk. Only once the stream ends without falling short of the reported
 * length is the old file deleted and the temporary file moved into its place. Any exception is
 * shown in a message box rather than passed to the caller.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace UpData
{
class DownloadFile
{
    public DownloadFile(string URL, string filename,string xianshi="正在下载{0}%")
    {
        //创建一个窗口，在窗口显示下载进度
        Form fm = new Form();
        fm.Size = new Size(400, 100);
        fm.ShowIcon = false;
        fm.ShowInTaskbar = false;
        fm.StartPosition = FormStartPosition.CenterScreen;//居中显示
        fm.FormBorderStyle = FormBorderStyle.FixedToolWindow;//固定尺寸
        //创建一个进度条
        ProgressBar pb = new ProgressBar();
        pb.Size = new Size(380, 20);
        pb.Location = new Point(10, 10);
        Label lb = new Label();
        lb.Location = new Point(10, 40);
        fm.Controls.Add(pb);
        fm.Controls.Add(lb);
        fm.Show();



        float c = 0;

        try
        {

            pb.Visible = true;

            //创建连接
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
            HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            //获取文件长度
            long sumFileLen = res.ContentLength;


            if (pb != null)
            {
                pb.Maximum = 100;//按百分比显示，长度未知(-1)或超过2GB时也不出错
            }


            Stream stream = res.GetResponseStream();


            Stream fs = new FileStream(filename + ".tmp", FileMode.Create);//先写临时文件，下载完整后才替换原文件

            long readLen = 0;

            byte[] buf = new byte[1024];

            int everyReadLen = stream.Read(buf, 0, buf.Length);

            //一边读取一边显示
            while (everyReadLen > 0)
            {
                readLen += everyReadLen;
                // The loop runs on the UI thread, so pumping messages here keeps the window
                // repainting while bytes arrive.
                Application.DoEvents();
                fs.Write(buf, 0, everyReadLen);
                if (pb != null && sumFileLen > 0)
                {
                    // Multiplying before dividing keeps long precision, e.g. 512000 of 1024000
                    // bytes gives 51200000 / 1024000 = 50.
                    pb.Value = (int)(readLen * 100 / sumFileLen);
                }
                everyReadLen = stream.Read(buf, 0, buf.Length);
                // Same ratio as a float for the label, e.g. 50 formats as "50.00" into the {0}
                // slot of xianshi.
                c = sumFileLen > 0 ? ((float)readLen / sumFileLen) * 100 : 0;
                lb.Text = String.Format(xianshi, c.ToString("00.00"));
                lb.Size = lb.PreferredSize;
                Application.DoEvents();
            }



            //下载完成
            fm.Close();
            fs.Close();
            stream.Close();
            // When ContentLength is -1 (unknown), readLen is never below it, so this check passes
            // for any amount read.
            if (readLen < sumFileLen)
                throw new IOException("下载不完整：" + readLen + "/" + sumFileLen);
            // File.Move needs the destination to be absent, and File.Delete does nothing if the
            // file does not exist.
            File.Delete(filename);
            File.Move(filename + ".tmp", filename);
        }
        catch (Exception err)
        {
            MessageBox.Show(err.ToString());
        }
    }
}
}
