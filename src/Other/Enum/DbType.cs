namespace Torlero.CSharp.Common.Other.Enum
{
	/// <summary>
	/// The databases that DbHelperFactory gives a helper for.
	/// </summary>
	public enum DbType
	{
		SQLSERVER,
		ORACLE,
		SQLITE,
		ACCESS
	}
}
