/*
 * Hosts a docked web browser that shows a locally served app. When the window first appears, it
 * starts a single-instance listener whose callback brings this window forward. It then waits for
 * the local server to become ready and navigates to it. If that fails, it shows the error and
 * closes. Closing the form disposes both the listener and the server.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MofangShell
{
    internal sealed class MainForm : Form
    {
        private readonly WebBrowser _browser = new WebBrowser();
        private SingleInstance _singleInstance;
        private NodeServerManager _server;

        public MainForm()
        {
            Text = "数字魔方";
            ClientSize = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            _browser.Dock = DockStyle.Fill;
            Controls.Add(_browser);
        }

        /// <summary>
        /// This is async void, so no caller can observe a failure; every exception from startup is
        /// caught inside.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // BeginInvoke runs RestoreAndActivate on the form's UI thread rather than on whatever
            // thread invokes the callback.
            _singleInstance = new SingleInstance(() => BeginInvoke(new Action(RestoreAndActivate)));
            _singleInstance.Start();
            try
            {
                _server = new NodeServerManager();
                await _server.EnsureReadyAsync();
                _browser.Navigate(NodeServerManager.AppUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Null-conditional, because the form can close before OnShown has created these.
            _singleInstance?.Dispose();
            _server?.Dispose();
            base.OnFormClosed(e);
        }

        private void RestoreAndActivate()
        {
            // Activate alone does not bring back a minimized window, so its state is reset first.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }
    }
}
