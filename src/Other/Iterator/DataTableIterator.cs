/*
 * Walks a DataTable's rows by index: First resets, Next advances, IsDone ends the walk and
 * CurrentItem reads the current row.
 */
using System;
using System.Data;

namespace Torlero.CSharp.Common.Other.Iterator
{
	public class DataTableIterator : Iterator<DataRow>
	{
		private readonly DataTable _dataTable;
		private int _current;

		public DataTableIterator(DataTable dataTable)
		{
			_dataTable = dataTable;
		}

		public void First()
		{
			_current = 0;
		}

		public bool IsLast()
		{
			// On an empty table this compares with -1 and is false, while IsDone is already true.
			return _current == _dataTable.Rows.Count - 1;
		}

		public void Next()
		{
			_current++;
		}

		public bool IsDone()
		{
			return _current >= _dataTable.Rows.Count;
		}

		public DataRow CurrentItem()
		{
			if (IsDone())
			{
				throw new IndexOutOfRangeException();
			}
			// Reading past the last row throws instead of returning null.
			return _dataTable.Rows[_current];
		}
	}
}
