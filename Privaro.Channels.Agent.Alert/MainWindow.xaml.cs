/*
 * Hosts the alert. On activation it deserializes an AlertMessage from the XML file path given at
 * construction and shows it as a modal dialog owned by this window. Because it is the owner, the
 * alert's own close paths close this window.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using Privaro.Channels.Tools.Models;

namespace Privaro.Channels.Agent.Alert
{
    public partial class MainWindow
    {
        private readonly string filePath;

        public MainWindow(string filePath)
        {
            this.filePath = filePath;
            InitializeComponent();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            AlertMessage message = GetAlert(filePath);
            // A missing or invalid file has already asked the main window to close: no dialog.
            if (message == null)
            {
                return;
            }
            Alert alert = new Alert(message);
            alert.Owner = this;
            alert.ShowDialog();
        }

        public void close()
        {
            Close();
        }

        /// <summary>
        /// Any exception, from a missing file to XML that does not match AlertMessage, is swallowed
        /// after closing the main window, and null is returned.
        /// </summary>
        AlertMessage GetAlert(string filePath)
        {
            AlertMessage alert = null;
            var serializer = new XmlSerializer(typeof(AlertMessage));
            try
            {
                using (var fs = new StreamReader(filePath))
                {
                    using (XmlReader reader = XmlReader.Create(fs))
                    {
                        alert = (AlertMessage)serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
                Application.Current.MainWindow.Close();
            }
            
            Console.WriteLine(alert);
            return alert;
        }
    }
}
