using System;
using System.Collections.Generic;

namespace CyriBex.Crafting
{
	// Change-guarded writes: a value is written only when it differs from the last one written.
	public sealed class ChangeGate<T>
	{
		/// <summary>
		/// Separates a first write from a value that equals default.
		/// </summary>
		private bool _written;
		private T _last;

		// True on first write and thereafter only when the value changed.
		public bool Changed(T value)
		{
			if (_written && EqualityComparer<T>.Default.Equals(_last, value))
				return false;
			_written = true;
			_last = value;
			return true;
		}

		// Performs the write only when the value changed.
		public void Write(T value, Action<T> write)
		{
			if (Changed(value)) write(value);
		}

		// Call when the write target is recreated and the value must be pushed again.
		public void Reset()
		{
			_written = false;
			// Also releases the reference to the last value.
			_last = default;
		}
	}
}
