using System;

namespace Jallavia.Breeze.Api.Util
{
	/// <summary>
	/// Wrapper for disposables that can be used to orchestrate disposal /
	/// cleanup logic that takes place in a certain item's disposal
	/// whilst preserving the loose coupling in an OD/Singleton style etc.
	/// 
	/// Tied to C# using-based scopes
	/// </summary>
	public class OwnedDisposable<T> : IDisposable where T : class, IDisposable
	{


		/// <summary>
		/// Wrapped disposable
		/// </summary>
		private T _self;


		/// <summary>
		/// .ctor
		/// </summary>
		public OwnedDisposable(Func<T> createDisposableItem)
		{
			_self = createDisposableItem.Invoke();
		}

		/// <summary>
		/// Adopt wrapped item from previous owner
		/// </summary>
		public OwnedDisposable(IMovedDisposable<T> moved)
		{
			// Adopting clears the previous owner's reference, so only this owner disposes the
			// item.
			this._self = moved.Adopt();
		}

		/// <summary>
		/// Borrow
		/// </summary>
		public T Borrow()
		{
			return _self;
		}


		/// <summary>
		/// Steal
		/// </summary>
		public T Steal()
		{
			var stolen = _self;
			_self = null;
			return stolen;
		}

		/// <summary>
		/// Hand over to a new owner
		/// </summary>
		public IMovedDisposable<T> HandOver()
		{
			// Nothing moves until the receiver calls Adopt. Until then the old owner still holds
			// the item and still disposes it.
			return new MovedDisposable<T>(Steal);
		}

		/// <summary>
		/// Hand over to a new owner with type casts
		/// </summary>
		public IMovedDisposable<U> HandOverAs<U>() where U : class
		{

			// cast check, need type param in method
			var castResult = Borrow() as U;
			if (castResult is null)
				throw new InvalidCastException(
					typeof(T) + " cannot not be cast to " + typeof(U));

			return new MovedDisposable<U>(Steal);
		}

		/// <summary>
		/// Wrapper for handed over stuff
		/// </summary>
		private class MovedDisposable<U> : IMovedDisposable<U> where U : class
		{

			// release from disposed 
			private readonly Func<T> _fCompleteMove;


			/// <summary>
			/// .ctor
			/// </summary>
			public MovedDisposable(Func<T> fCompleteMove)
			{
				this._fCompleteMove = fCompleteMove;
			}

			public U Adopt()
			{
				// Adopt takes the item out of the source owner. Calling it twice returns null the
				// second time.
				return _fCompleteMove.Invoke() as U;
			}
		}


		/// <summary>
		/// Disposable pattern Dispose(bool) logic
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				if (disposing)
				{
					// A stolen or handed-over item is null here and is left alone.
					_self?.Dispose();
					_self = null;
				}
				_isDisposed = true;
			}
		}

		bool _isDisposed = false;

		public void Dispose()
		{
			// tell owned item we are disposed
			Dispose(disposing: true);

			// whole scope of object disposed, destructor GC hack suppressed
			GC.SuppressFinalize(this);
		}
	}
}
