/*
 * Index-based cursor over a List, driven as First, IsDone, CurrentItem, Next, which is how
 * ListTraverser uses it.
 */
using System;
using System.Collections.Generic;

namespace Torlero.CSharp.Common.Other.Iterator
{
	//迭代子的具体实现类  自己的实现类
	public class ListIterator<Item> : Iterator<Item> where Item : class
	{
		private readonly List<Item> _list;
		private int _current;

		public ListIterator(List<Item> list)
		{
			_list = list;
		}

		public void First()
		{
			_current = 0;
		}

		public void Next()
		{
			_current++;
		}

		public bool IsDone()
		{
			return _current >= _list.Count;
		}

		public Item CurrentItem()
		{
			if (IsDone())
			{
				// Reading past the end throws rather than returning null.
				throw new IndexOutOfRangeException();
			}
			return _list[_current];
		}
	}
}
