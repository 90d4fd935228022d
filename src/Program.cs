/*
 * The start of ELRITRA: one instance per user. It loads the strings for the language recorded in
 * ELRITRAData.xml, shows the main window and serves the user's named pipe, on which
 * ELRITRAController hands over each new file URL.
 */
namespace SolutionsFrameworkService.ELRITRA
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using HP.SupportFramework.Common.Utilities;
    using SolutionsFrameworkService.ELRITRA.Utils;
    using SolutionsFrameworkService.ELRITRA.Views;

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            CommonUtils.InitFolders(0);
            DebugLog.Init("SOFTWARE\\" + CommonUtils.Set64BitPath() + "\\MellaDor\\CPSS\\ActiveCheck", CommonUtils.AppDataFolder, "ELRITRA", false);
            string language = string.Empty, country = string.Empty;
            try
            {
                XmlDocument doc = null;
                XmlUtils.LoadOrSaveXMLDoc(ref doc, CommonUtils.ELRITRADataXmlFile);
                language = doc.DocumentElement.SelectSingleNode("Properties/Language").InnerText;
                country = doc.DocumentElement.SelectSingleNode("Properties/Country").InnerText;
            }
            catch { }
            Localization.Instance.Initialize(language, country);
            SysInfo.CollectSystemInfo();

            Application.EnableVisualStyles();
            var form = new frmMain();
            var pipeThread = new Thread(() => ServePipe(form)) { IsBackground = true };
            form.Load += (s, e) => pipeThread.Start();
            Application.Run(form);
        }

        // Each connection carries one URL in ASCII; the file that ELRITRAData.xml holds for it
        // gets its row, and the window comes to the front.
        private static void ServePipe(frmMain form)
        {
            NamedPipeServerStream next = null;
            while (!form.IsFormCloseNow)
            {
                try
                {
                    using (var server = next ?? NewPipeServer())
                    {
                        next = null;
                        server.WaitForConnection();
                        // A client may connect while this one is served; under Mono what it wrote is lost when this instance is disposed, so the next one listens already.
                        next = NewPipeServer();
                        var buffer = new MemoryStream();
                        server.CopyTo(buffer);
                        string url = Encoding.ASCII.GetString(buffer.ToArray());
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Pipe received " + url);
                        form.Invoke(new Action(() =>
                        {
                            form.LoadFiles();
                            WindowForeground.BringToFront(form);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Pipe exception: " + ex.Message);
                    Thread.Sleep(500);
                }
            }
        }

        private static NamedPipeServerStream NewPipeServer()
        {
            return new NamedPipeServerStream(CommonUtils.ELRITRAPipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }
    }
}
