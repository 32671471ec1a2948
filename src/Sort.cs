namespace VALREREL.NORTETIX
{
	/// <summary>
	/// Sortierart:  nach Title oder nach Date. 
	/// </summary>
	public enum Sort
	{
		/// <summary>
		/// nach Title.
		/// </summary>
		Title = 1, 
		/// <summary>
		/// nach Date.
		/// </summary>
		Date = 2, 
	}
}; 
