/*
 * A COM-visible toast activator that registers itself with an app id and display name, then logs
 * the arguments and user input of each activation without acting on them.
 */
using log4net;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using Belmeto.Toast.Notification;

namespace pridarix.UI
{
	[ComVisible(true)]
	[Guid("408E396E-9A4C-4C33-8971-5FCF5E7B2607")]
	public class ToastActivator : NToastActivator
	{
		private static readonly ILog Log = LogManager.GetLogger("ToastActivator");

		/// <summary>
		/// Registration runs before the hidden-application check, and that check's result is what
		/// the caller receives.
		/// </summary>
		public static bool Initialize()
		{
			NToastRegistration.Register<ToastActivator>(@"DMSOne.ClientSuite", @"DMS One (Client Suite)");
			return HandleToastActivatedByHiddenApplication();
		}

		public override void HandleActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
		{
			Log.Debug(@"ToastActivated: "+ arguments + @" / " + appUserModelId);
			Log.Debug(@"ToastActivated.UserInput: " + JsonConvert.SerializeObject(userInput));
		}
	}
}
