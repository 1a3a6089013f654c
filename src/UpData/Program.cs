/*
 * Kills the process named in the first argument and every process named by each later "name,url"
 * argument, asks the user to confirm, then downloads each url over its named file. Downloads run
 * one after another, since each DownloadFile blocks until finished.
 */
using System;
using System.Diagnostics;

namespace UpData
{
    class Program
    {
        static void Main(string[] args)
        {
            string jincheng = args[0];  //进程的名称
            // GetProcessesByName expects names without the ".exe" extension.
            Process[] processes = Process.GetProcessesByName(jincheng.Replace(".exe", ""));
            foreach (Process p in processes)
            {
                p.Kill();//遍历进程组，杀死他们 
            }
            for (int i = 1; i < args.Length; i++)
            {
                string entryname = args[i].Split(',')[0];   //进程名称
                processes = Process.GetProcessesByName(entryname.Replace(".exe", ""));
                foreach (Process p in processes)
                {
                    p.Kill();
                }
            }
            System.Windows.Forms.MessageBox.Show("发现新版本，点击确定开始更新。");
            for (int i = 1; i < args.Length; i++)
            {
                string entryname = args[i].Split(',')[0];   //进程名称
                // Every argument after the first must contain a comma, or indexing [1] throws.
                string url = args[i].Split(',')[1];
                new DownloadFile(url,entryname,entryname+"正在更新{0}%");
            }
            

        }
    }
}
