/*
 * Starts the Windows Forms application after process-wide setup, and sends any crash to one shared
 * reporting path. Main prepares long paths and certificate validation, hooks both exception
 * events, checks the .NET version when not running on Mono, then runs MainForm. Each event handler
 * passes the exception to BuildAndSendFeedBack, which reports it with the license code from
 * Global.cfg when that is set and shows it in a dialog, after which the handler exits the
 * application.
 */
namespace DriveExportGUI
{
	using DriveExportLIB;
	using System;
	using System.ServiceModel;
	using System.Windows.Forms;
	using System.Threading;


	internal static class Program
	{

		/// <summary>
		/// Point d'entrée principal de l'application.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			FSUtility.TryToActivateLongPaths();
			Common.CustomSSLCertificateValidationCallback();

			// The handlers are attached before the version check and before MainForm is built, so
			// exceptions raised from here on reach BuildAndSendFeedBack.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			Application.ThreadException += Application_ThreadException;

			if (DetectEnvironment.IsMono() == false)
			{
				// check .NET framework version on Windows
				if (DetectEnvironment.VerifyMinimumDotNetVersion() == false)
				{
					MessageBox.Show("DriveExport requires Microsoft .NET Framework 4.5.2" + "\n\n" + "Please, install it and run DriveExport again.", "Error");

					// Returning before Application.Run ends the process without showing any form.
					return;
				}
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());

		}


		#region Private utility methods

		/// <summary>
		/// Common code shared by both UI thread exception handling and non-UI thread exception handling
		/// </summary>
		/// <param name="mainEx">Main exception</param>
		/// <param name="subEx">Exception inner object or like event args</param>
		private static void BuildAndSendFeedBack(string mainEx, object subEx)
		{
			System.Text.StringBuilder msgSb = new System.Text.StringBuilder();

			msgSb.AppendLine(mainEx);
			msgSb.AppendLine(new string('-', 40));

			if (subEx != null)
			{
				msgSb.AppendLine(subEx.ToString());
				msgSb.AppendLine(new string('-', 40));
			}

			// Global.cfg can be null at this point; a fixed placeholder code is then sent instead
			// of a license code.
			Common.NotifyGlobalCrash((Global.cfg != null) ? Global.cfg.LicenseCode : "UNDEFINED-6847390278674", "GUI VERSION - " + msgSb.ToString());

			// The dialog is modal, so Application.Exit in the calling handler runs only after the
			// user closes it.
			using (GeneralExceptionForm f = new GeneralExceptionForm())
			{
				f.Message = msgSb.ToString();
				f.ShowDialog();
			}
		}
		#endregion
		#region Private event handlers

		private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			BuildAndSendFeedBack("Application_ThreadException", e.Exception);

			//terminate application
			Application.Exit();
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			BuildAndSendFeedBack("CurrentDomain_UnhandledException", e.ExceptionObject);

			//terminate application
			Application.Exit();
		}
		#endregion

	}

}
