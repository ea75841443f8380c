/*
 * Holds process-wide static state and a parser that splits a comma-separated config string into
 * entries. Key:{...} groups are kept as single entries, with bracket matching delegated to a
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Torlero.CSharp.Common.Helper;

namespace Torlero.CSharp.Common.Other
{
	public class Global
	{
		//存放表对应的依赖
		public static Boolean sqlDependencyStartFlag = false;
		/// <summary>
		/// Public static dictionaries shared by the whole process; Dictionary is not thread-safe,
		/// so concurrent writers need their own locking.
		/// </summary>
		public static Dictionary<string, SqlDependency> m_dbDependencyDic = new Dictionary<string, SqlDependency>();
		public static Dictionary<string, Action<object, SqlNotificationEventArgs>> m_actionDic = new Dictionary<string, Action<object, SqlNotificationEventArgs>>();

		//业务--按格式获取配置文件中对应配置      格式：water:5,air:6,gas:8，{参数1，参数2，。。。}
		public static List<string> GetSubTreeNodeConfigStr(string configStr)
		{
			// The trailing comma makes the last entry end like the others: "a,b" becomes "a,b,"
			// and yields "a" and "b". An empty string yields one empty entry, and adjacent commas
			// yield empty entries.
			configStr += ",";
			List<string> retList = new List<string>();
			int startIndex = 0;
			int lastIndex = 0;
			while (startIndex < configStr.Length)
			{
				char tempCh = configStr[startIndex];
				if (tempCh == ':')
				{
					string tempStr = configStr.Substring(lastIndex, startIndex - lastIndex) + tempCh + "{";
					object[] tempArray = Helper.Helper.GetStrInBracketsAndTheOtherIndex(configStr, '{', startIndex + 1);
					tempStr += tempArray[0].ToString();
					tempStr += "}";
					retList.Add(tempStr);
					// Scanning resumes two characters past the index the helper returns.
					lastIndex = startIndex = (int.Parse(tempArray[1].ToString()) + 2);
				}
				else if (tempCh == ',')
				{
					retList.Add(configStr.Substring(lastIndex, startIndex - lastIndex));
					lastIndex = startIndex + 1;
					startIndex++;
				}
				else
				{
					startIndex++;
				}
			}
			return retList;
		}

	}
}
