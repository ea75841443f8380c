using System;

namespace Torlero.CSharp.Common.Helper
{
	public static class Helper
	{
		/// <summary>
		/// A copy of count bytes of buffer from offset.
		/// </summary>
		public static byte[] SubBytes(byte[] buffer, int offset, int count)
		{
			var result = new byte[count];
			Buffer.BlockCopy(buffer, offset, result, 0, count);
			return result;
		}

		/// <summary>
		/// Finds the first bracket at or after startIndex and gives { the text inside it, the index
		/// of its closing bracket }. Nested pairs stay whole in the text. With no such bracket, or
		/// none that closes, the text runs to the end and the index is str.Length.
		/// </summary>
		public static object[] GetStrInBracketsAndTheOtherIndex(string str, char bracket, int startIndex)
		{
			// '(' closes with ')'; '[' and '{' with the character two codes later.
			char closeBracket = bracket == '(' ? ')' : (char)(bracket + 2);
			int openIndex = str.IndexOf(bracket, startIndex);
			if (openIndex < 0)
			{
				return new object[] { string.Empty, str.Length };
			}
			int depth = 0;
			for (int i = openIndex; i < str.Length; i++)
			{
				if (str[i] == bracket)
				{
					depth++;
				}
				else if (str[i] == closeBracket && --depth == 0)
				{
					return new object[] { str.Substring(openIndex + 1, i - openIndex - 1), i };
				}
			}
			return new object[] { str.Substring(openIndex + 1), str.Length };
		}

		//年月日时分秒毫秒
		public static string DateTimeToString_yyyy_MM_dd_HH_mm_ss_fff(DateTime dateTime)
		{
			return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
		}
	}
}
