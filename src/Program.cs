/*
 * Starts the desktop window. It first hands focus to an already running process with the same name
 * and exits if one exists. Otherwise it creates the main form, shrinks it on small primary screens
 * and runs the message loop.
 */
using System;
using System.Windows.Forms;
using SSOAgentWindowsUI.Service;
using System.Windows;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SSOAgentWindowsUI
{
    static class Program
    {

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        private static void CheckSingleInstance()
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Processes are matched by name only; the first other match gets its window restored
            // and this process exits with code 0.
            Process[] arrayProcess = Process.GetProcessesByName(currentProcess.ProcessName);

            foreach (Process tmpProcess in arrayProcess)
            {
                if ((tmpProcess != null) && (tmpProcess.Id != currentProcess.Id))
                {
                    IntPtr ptrMainWindow = tmpProcess.MainWindowHandle;
                    //Ensure the main window is initialized, and app doesn't show two instances.
                    ShowWindowAsync(ptrMainWindow, 2);
                    // Show command 2 minimizes and 9 restores, so the other window comes back in
                    // its restored state.
                    ShowWindowAsync(ptrMainWindow, 9);

                    System.Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            //try to prevent open duplicate App.
            try
            {
                // Any failure while inspecting processes is swallowed, so startup goes on.
                CheckSingleInstance();
            }
            catch (Exception)
            {

            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Form form = new Main();
            //correct specified screen size.
            int screenWidth, screenHeight;
            Rectangle screenBounds = Screen.PrimaryScreen.Bounds;
            screenWidth = screenBounds.Width;
            screenHeight = screenBounds.Height;

            // Below 900 by 675 the form takes 80 percent of the screen as both size and minimum,
            // then opens maximized; e.g. 800 by 600 gives 640 by 480.
            if ((screenWidth < 900) || (screenHeight < 675))
            {
                Size changeSize = new Size((int)(screenWidth * 0.8), (int)(screenHeight * 0.8));
                form.Size = changeSize;
                form.MinimumSize = changeSize;
                form.WindowState = FormWindowState.Maximized;
            }

            Application.Run(form);
        }
    }
}
