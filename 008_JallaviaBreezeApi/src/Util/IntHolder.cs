/*
 * A mutable int box that can be set, added to or incremented; every member but ToString is virtual
 * for overriding.
 */
namespace Jallavia.Breeze.Api.Util
{
	public class IntHolder
	{
		private int _value;

		public IntHolder(int value = 0)
		{
			_value = value;
		}

		public virtual int Value
		{
			set { _value = value; }
			get { return _value; }
		}

		public virtual void Add(int value)
		{
			_value += value;
		}

		public virtual void Increase()
		{
			Add(1);
		}

		public override string ToString()
		{
			return "Value=" + _value;
		}
	}
}
