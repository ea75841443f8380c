/*
 * Base for list walks: Traverse passes each item in order to ProcessItem and stops at the first
 * false.
 */
using System.Collections.Generic;

namespace Torlero.CSharp.Common.Other.Iterator
{
	public abstract class ListTraverser<Item> where Item : class
	{
		private ListIterator<Item> _iterator;

		public ListTraverser(List<Item> aList)
		{
			_iterator = new ListIterator<Item>(aList);
		}

		public bool Traverse()
		{
			// An empty list returns false; otherwise the result is that of the last item
			// processed.
			bool result = false;

			_iterator.First();
			while (false == _iterator.IsDone())
			{
				result = ProcessItem(_iterator.CurrentItem());

				if (!result)
				{
					break;
				}

				_iterator.Next();
			}

			return result;
		}

		protected abstract bool ProcessItem(Item item);
	}
}
