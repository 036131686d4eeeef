namespace SolvoLix
{
	public class OPCControlForm
	{
		/// <summary>The status text of a tag whose last read was good.</summary>
		public const string DATASTATUS_GOOD = "Good";
	}
}
