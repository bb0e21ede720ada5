/*
 * Delegates for status text, progress percentages, messages and thread progress, plus two
 * background tasks: loading data and migrating.
 */
using VistaDB.Provider;
using VistaDB.DDA;
using VistaDBStructure;

namespace DataMigrationWizard
{
	public delegate void ProgressStatusDelegate(string s);
	public delegate void ProgressBarDelegate(int percents);
	public delegate void AddMessageDelegate(string s);
	public delegate void ThreadCallBack(int progress, string text);

	internal enum ThreadTask
	{
		LoadData,
		Migrate
	}
}
