/*
 * Tree node holding display text and icons plus a child list. The list is created once in the
 * constructor and changes only through Add, Remove or the list that Children returns.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace Torlero.CSharp.Common.Other
{
	public class PropertyNodeItem
	{
		private List<PropertyNodeItem> _children;

		public string Icon { get; set; }

		public string EditIcon { get; set; }

		public string DisplayName { get; set; }

		public string Name { get; set; }

		public List<PropertyNodeItem> Children
		{
			get
			{
				return this._children;
			}

			// Assigned values are discarded, so Children always returns the constructor's list.
			set
			{
			}
		}

		public PropertyNodeItem()
		{
			this._children = new List<PropertyNodeItem>();
		}

		public void Add(PropertyNodeItem node)
		{
			this._children.Add(node);
		}

		public void Remove(PropertyNodeItem node)
		{
			// No Equals override is shown, so this removes the first child that is the same
			// object.
			this._children.Remove(node);
		}
	}
}
