/*
 * Shows a splash window whose WebView2 loads a remote page once its browser core is ready,
 * reporting any failure in a message box.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace CalnoLor
{
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();
            // Not awaited, so the constructor returns before loading finishes.
            InitializeAsync();
            
        }

        private async void InitializeAsync()
        {
            try
            {
                // CoreWebView2 is unusable until this completes, so navigation must follow it.
                await SplashWebView.EnsureCoreWebView2Async();
                SplashWebView.CoreWebView2.Navigate("https://cp.panel-host.example/app/splash.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطا در بارگذاری Splash Screen: " + ex.Message);
            }
        }
    }
}
