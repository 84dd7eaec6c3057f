using System;

namespace Jallavia.Breeze.Api.Util {

	public class MinMax {

		private float? _min = null;
		private float? _max = null;

		public MinMax() { }

		public MinMax(float min, float max) {
			_min = min;
			_max = max;
		}

		public void Add(float value) {

			// _min and _max are always both null or both set, so checking one is enough.
			if (_min == null) {
				_min = _max = value;
				return;
			}

			_min = Math.Min(_min.Value, value);
			_max = Math.Max(_max.GetValueOrDefault(), value);
		}

		public void Add(MinMax otherMinMax) {

			// Adding an empty other leaves this one unchanged. Adding to an empty one copies the
			// other, nulls included.
			if (_min is null) {
				_min = otherMinMax._min;
				_max = otherMinMax._max;
				return;
			}
			if (otherMinMax._min is null) return;
			_min = Math.Min(_min.Value, otherMinMax.MinOrDefault());
			_max = Math.Max(_max.GetValueOrDefault(), otherMinMax.MaxOrDefault());
		}

		public float? Min => _min;

		public float MinOrDefault() => _min ?? default;

		public float? Max => _max;

		public float MaxOrDefault() => _max ?? default;

		public float? Abs() {

			float? max = _max, min = _min;
			return max == null || min == null
				? (float?)null
				: max.GetValueOrDefault(default) - min.GetValueOrDefault(default);
		}

		public override bool Equals(object obj) {

			if (!(obj is MinMax)) return false;

			var other = (MinMax)obj;
			return _min == other._min && _max == other._max;
		}

		public override int GetHashCode() {
			// Multiplying two hash codes makes the hash symmetric, so (a,b) and (b,a) can collide.
			return Min.GetHashCode() * Max.GetHashCode();
		}

		public override string ToString() {
			return $"Min: {_min:F1}, max: {_max:F1}";
		}

		/// <summary>
		/// Gets the MinMax where each end has a <paramref name="ratio"/> 
		/// difference from the full range
		/// </summary>
		/// <param name="buf">Value buffer, sorted in place</param>
		/// <param name="count">Number of valid entries in buffer</param>
		/// <param name="ratio">Clipping ratio.  Eg. if 0.025, this gets the MinMax with the min and
		/// max @ 2.5% from either end.</param>
		/// <returns>QuantileMinMax</returns>
		public static MinMax QuantileMinMax(float[] buf, int count, double ratio = 0.025) { 
			
			// It returns null when there are fewer than two values.
			if (count <= 1) return null;

			Array.Sort(buf, 0, count);
			// For count 100 and ratio 0.025 this picks i1 = 2 and i2 = 97.
			int i1 = (int) (count * ratio);
			if (i1 < 0) i1 = 0;
			if (i1 >= count) i1 = count - 1;
			int i2 = count - i1 - 1;
			return new MinMax(buf[i1], buf[i2]);
		}
	}
}
