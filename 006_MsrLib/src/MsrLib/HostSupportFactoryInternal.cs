using System;
using System.Diagnostics.CodeAnalysis;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// This class is not intended to be implemented directly
	/// by our customers but must be public for use by a border layer
	/// through our public API.
	/// </summary>
	[SuppressMessage ("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
	public abstract class HostSupportFactory : IDisposable
	{
		public virtual void Dispose()
		{
		}
	}
}
