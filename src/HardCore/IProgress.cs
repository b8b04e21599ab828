/*
 * Abstract progress reporter whose public wrappers forward to protected abstract handlers that
 * subclasses implement, while the base tracks whether a run has started. Start sets the started
 * flag before calling its handler, and Reset clears it before calling its own. SetLabel resets
 * first, so a new label ends any running progress. The nested Null subclass ignores every call,
 * for callers that need a reporter but display nothing.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using static HardCore.Debug;

namespace HardCore
{
	public abstract class IProgress
	{
		#region Wrappers
		public void SetLabel(string text)
		{
			Reset();
			SetLabelHandler( text );
		}

		public void Start(int max)
		{
			// A range from zero to max starting at zero, so Start(10) becomes Start(0, 10, 0).
			Start( 0, max, 0 );
		}

		public void Start(int min, int max, int value)
		{
			started = true;
			StartHandler( min, max, value );
		}

		public void Increment()
		{
			Increment( 1 );
		}

		public void Increment(int value)
		{
			IncrementHandler( value );
		}

		public void AddToLog(object filter, Level level, string str)
		{
			AddToLogHandler( filter, level, str );
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
		public void Reset()
		{
			started = false;
			ResetHandler();
		}

		public bool Started
		{
			get { return started; }
		}
		#endregion
		#region IProgress Members
		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
		protected abstract void SetLabelHandler(string text);

		protected abstract void AddToLogHandler(Object filter, Level level, string str);

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
		protected abstract void StartHandler(int min, int max, int value);

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
		protected abstract void IncrementHandler(int value);

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
		protected abstract void ResetHandler();
		#endregion
		#region Ctor
		public IProgress()
		{
			started = false;
		}
		#endregion
		#region Fields
		/// <summary>
		/// Set only by Start, cleared by Reset and the constructor, and read through Started.
		/// </summary>
		private bool started;
		#endregion

		public class Null : IProgress
		{
			protected override void SetLabelHandler(String text)
			{
			}

			protected override void AddToLogHandler(Object filter, Level level, string str)
			{
			}

			protected override void StartHandler(int min, int max, int value)
			{
			}

			protected override void IncrementHandler(int value)
			{
			}

			protected override void ResetHandler()
			{
			}
		}
	}
}
