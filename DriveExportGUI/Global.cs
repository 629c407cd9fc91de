namespace DriveExportGUI
{

	using DriveExportLIB;


	/// <summary>
	/// Shared static state; cfg stays null until something assigns it, so readers must check for
	/// null.
	/// </summary>
	public class Global
	{
		/// <summary>
		/// Configuration settings
		/// </summary>
		public static DriveExportConfig cfg;
	}


}
