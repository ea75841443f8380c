namespace Torlero.CSharp.Common.Other.Enum
{
	/// <summary>
	/// The outcome that MessageBoxHelper picks its caption and icon from.
	/// </summary>
	public enum ResultType
	{
		成功,
		失败
	}
}
