/*
 * Shows a small window telling the user that the signing service runs, with the tool name and the
 * executable's file version. On load it asks VersionUtils whether a newer version exists; if the
 * user accepts, it downloads the update tool, starts it and closes itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using selletia.Common.Models;
using selletia.Common.Utils;

namespace selletia.ESign.Application
{
    /// <summary>
    /// Shows that the agent runs while the service is open; closing it closes the service. On load
    /// it checks the update host for a newer version.
    /// </summary>
    public class FormMain : Form
    {
        public FormMain()
        {
            Text = VersionUtils.ToolName;
            ClientSize = new Size(360, 80);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = string.Format("{0}\nPhiên bản {1}\nDịch vụ ký số đang chạy.", VersionUtils.ToolName, FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.ExecutablePath).FileVersion)
            });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // Throws WebException when the update host cannot be reached; that case is handled
                // below and the window stays open.
                VersionsResult versionsResult = VersionUtils.CheckVersion();
                if (versionsResult.FlagVersion == "1"
                    && MessageBox.Show("Đã có phiên bản mới " + versionsResult.Versions.Version + ". Bạn có muốn cập nhật không?", VersionUtils.ToolName, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    VersionUtils.DownLoadToolUpdate();
                    // Close runs only after the update tool has started, so the service ends while
                    // the updater runs.
                    Process.Start(VersionUtils.fileTool);
                    Close();
                }
            }
            catch (WebException)
            {
                MessageBox.Show(VersionUtils.MessDisconectInternet, VersionUtils.ToolName);
            }
        }
    }
}
