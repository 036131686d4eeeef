namespace SolvoLix
{
	/// <summary>The user's settings, kept by SaviorClass.Savior.</summary>
	public class Settings
	{
		public string serial;
		public string auth;
		public string lastProject;
	}
}
