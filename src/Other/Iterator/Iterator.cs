/*
 * Declares a cursor over Item values. Each implementer decides the order and when it is done.
 */
namespace Torlero.CSharp.Common.Other.Iterator
{
	//迭代子接口
	public interface Iterator<Item>
	{
		void First();

		void Next();

		bool IsDone();

		Item CurrentItem();
	}
}
