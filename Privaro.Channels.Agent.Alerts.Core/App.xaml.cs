/*
 * Builds the app's single page from an alert stored as XML in a file: the constructor deserializes
 * the file and passes the result and the close flag to MainPage.
 */
using NLog;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Privaro.Channels.Agent.Alerts.Core.Models;
using Privaro.Channels.Tools.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Privaro.Channels.Agent.Alerts.Core
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class App : Application
	{
        /// <summary>
        /// The getter calls LogManager on each access instead of caching one logger.
        /// </summary>
        public static Logger Logger => LogManager.GetCurrentClassLogger();
        public App(string filePath, bool canClose = false)
		{
			this.MainPage = new MainPage(this.GetAlert(filePath), canClose);
		}

		protected override void OnStart()
		{
		}

		protected override void OnSleep()
		{
		}

		protected override void OnResume()
		{
		}

		private AlertMessage GetAlert(string filePath)
		{
			AlertMessage alert = null;
			XmlSerializer xs = new XmlSerializer(typeof(AlertMessage));
			try
			{
				Logger.Info($"Get alert message from file {filePath}");
				using (StreamReader sr = new StreamReader(filePath))
				{
					using (XmlReader reader = XmlReader.Create(sr))
					{
						alert = (AlertMessage)xs.Deserialize(reader);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error($"Unknown error while reading file : '{filePath}' with error : {ex.Message}");
				// On any read or parse error, a registered close service is asked to end the app,
				// but null is still returned, so MainPage can get a null alert.
				DependencyService.Get<ICloseApplication>()?.CloseApplication();
			}
			return alert;
		}
	}
}
