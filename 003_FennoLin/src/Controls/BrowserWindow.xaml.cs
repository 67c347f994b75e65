/*
 * A small browser window that opens a start address and shows a loading overlay while a page
 * loads. Each loaded page sets the window title and the address box. For a page on port 443, it
 * opens its own HTTPS request to the host to read the server certificate, puts the organization
 * and country on the button, and keeps the certificate so a click can open the Windows certificate
 * dialog. Script error dialogs are silenced after each navigation.
 */
using System;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace FennoLin.Controls
{
    public partial class BrowserWindow : Window
    {
        public BrowserWindow(string startUrl)
        {
            InitializeComponent();
            defaultButtonContent = button.Content;

            // new Uri throws UriFormatException for a relative or malformed start string, so the
            // window is never constructed in that case.
            browser.Navigate(new Uri(startUrl));
        }
        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            loadIndicator.Visibility = Visibility.Visible;
        }
        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            // Each navigation creates a new document, and Document is only set after navigation.
            // Silent therefore has to be applied again here every time.
            SetSilent(browser, true); // make it silent  
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            try
            {
                cert2 = null;
                button.Content = defaultButtonContent;
                if (e.Uri.Port == 443)
                {
                    // This separate request exists only to fill ServicePoint.Certificate. It
                    // blocks the UI thread until the response arrives, and a failed request or
                    // error status is caught around GetResponse.
                    var request = (HttpWebRequest)WebRequest.Create("https://" + e.Uri.Host);
                    try
                    {
                        ((HttpWebResponse)request.GetResponse()).Close();
                    }
                    catch (WebException ex)
                    {
                        ex.Response?.Close();
                    }
                    var cert = request.ServicePoint.Certificate;
                    if (cert != null)
                    {
                        // cert2 is cleared for every page and set only when a certificate is found.
                        cert2 = new X509Certificate2(cert);

                        // organization holds the O= value and country holds the C= value. For example, the button
                        // shows "Example Org [US]", and only when both are non-empty.
                        var organization = GetSubjectValueByKey(cert.Subject, "O=");
                        var country = GetSubjectValueByKey(cert.Subject, "C=");
                        if (!string.IsNullOrEmpty(organization) && !string.IsNullOrWhiteSpace(country))
                        {
                            button.Content = $"{organization} [{country}]";
                        }
                    }
                }

                // The title and url are read late-bound from the HTML document. Any exception in
                // this block is swallowed, leaving the title and address as they were, and the
                // indicator is still hidden below.
                Title = ((dynamic)browser.Document).title;
                text.Text = ((dynamic)browser.Document).url;
            }
            catch (Exception)
            {
            }


            loadIndicator.Visibility = Visibility.Collapsed;
        }

        private X509Certificate2 cert2;

        private object defaultButtonContent;

        void Button_Click(object sender, RoutedEventArgs e)
        {
            if (cert2 != null)
            {
                // DisplayCertificate opens the Windows certificate dialog modally.
                X509Certificate2UI.DisplayCertificate(cert2);
            }
        }
        /// <summary>
        /// Reads one value from a distinguished-name string. For example, with key "O=" and subject
        /// "CN=example.com, O=Example Org, C=US", the scan finds "C=" at index 31 and walks back to
        /// the comma at 29. iEnd is then 28, and the result is Substring(18, 11), which is "Example
        /// Org". Returns null when the key is absent; a value with no later "X=" key runs to the end.
        /// </summary>
        string GetSubjectValueByKey(string subject, string key)
        {
            int iStart = subject.IndexOf(key);
            int iEnd = subject.Length - 1;
            if (iStart > -1)
            {
                for (var i = iStart + key.Length; i < subject.Length - 2; i++)
                {
                    // A later key is recognized as an uppercase letter followed by '='. The walk
                    // back then finds the comma that separates that key from the current value.
                    if (char.IsUpper(subject[i]) && subject[i + 1] == '=')
                    {
                        var iBegin = i - 1;
                        var c = subject[iBegin];
                        while (c != ',')
                        {
                            iBegin--;
                            if (iBegin == -1)
                                break;
                            c = subject[iBegin];
                        }
                        iEnd = iBegin - 1;
                        break;
                    }
                }

                if (iEnd > -1)
                {
                    var sub = subject.Substring(iStart + key.Length, iEnd - iStart - 1);
                    if (!string.IsNullOrEmpty(sub))
                    {
                        sub = sub.Trim();
                        if (sub.StartsWith("\""))
                        {
                            // A quoted value has both quote marks stripped, plus a trailing comma
                            // if one is present.
                            var endOffset = sub.EndsWith(",") ? 3 : 2;
                            return sub.Substring(1, sub.Length - endOffset);
                        }

                        var otherEndOffset = sub.EndsWith(",") ? 1 : 0;
                        return sub.Substring(0, sub.Length - otherEndOffset);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reaches the underlying IWebBrowser2 through the document's COM service provider and sets
        /// its Silent property, which suppresses dialogs such as script errors. It does nothing
        /// before a document exists.
        /// </summary>
        public static void SetSilent(WebBrowser browser, bool silent)
        {
            if (browser == null)
                throw new ArgumentNullException("browser");

            // get an IWebBrowser2 from the document  
            var sp = browser.Document as IOleServiceProvider;
            if (sp != null)
            {
                // The two GUIDs are the interface IDs named by their variables. They are passed as
                // the service and interface to request.
                var IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
                var IID_IWebBrowser2 = new Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E");

                object webBrowser;
                sp.QueryService(ref IID_IWebBrowserApp, ref IID_IWebBrowser2, out webBrowser);
                if (webBrowser != null)
                {
                    // Silent is set through IDispatch with PutDispProperty, because no typed
                    // interop interface for the browser object is declared.
                    webBrowser.GetType().InvokeMember("Silent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.PutDispProperty, null, webBrowser, new object[] { silent });
                }
            }
        }

        /// <summary>
        /// Local COM declaration of the service provider interface. PreserveSig returns the HRESULT
        /// unchecked, so SetSilent relies on webBrowser staying null when the query fails.
        /// </summary>
        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleServiceProvider
        {
            [PreserveSig]
            int QueryService([In] ref Guid guidService, [In] ref Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object ppvObject);
        }
    }
}
