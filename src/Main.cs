/*
 * Builds a window filled with a browser control, runs AgentListener.Start on a background thread,
 * waits until it is listening, then points the browser at its URL; closing the window stops the
 * listener.
 */
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using SSOAgentWindowsUI.Service;

namespace SSOAgentWindowsUI
{
    //Main window: shows the web UI that AgentListener serves.
    public class Main : Form
    {
        private WebBrowser browser = new WebBrowser();

        public Main()
        {
            Text = "SSO Agent";
            Size = new Size(900, 675);
            browser.Dock = DockStyle.Fill;
            Controls.Add(browser);

            Thread listenerThread = new Thread(() =>
            {
                try
                {
                    AgentListener.Start();
                }
                catch (HttpListenerException)
                {
                    //AgentListener.Stop() ends the listening loop this way.
                }
            });
            listenerThread.IsBackground = true;
            listenerThread.Start();

            // Polls every 50 ms so that Navigate is only called once the URL is served; if the
            // listener never starts, the constructor never returns.
            while (!AgentListener.IsListening())
            {
                Thread.Sleep(50);
            }

            browser.Navigate(AgentListener.GetUrl());
            FormClosed += (sender, e) => AgentListener.Stop();
        }
    }
}
