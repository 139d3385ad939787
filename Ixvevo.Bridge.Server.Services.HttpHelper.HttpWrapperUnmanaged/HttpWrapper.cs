using Ixvevo.Bridge.Server.Services.HttpHelper.HttpEmbargoHelper;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ixvevo.Bridge.Server.Services.HttpHelper.HttpWrapperUnmanaged
{
	public class HttpWrapper : IDisposable
	{
		public GeoMapping geoMapping;

		/// <summary>
		/// The private constructor makes this the only instance created.
		/// </summary>
		public static HttpWrapper Instance = new HttpWrapper();

		private HttpWrapper()
		{
			geoMapping = new GeoMapping();
		}

		private void ReleaseResources()
		{
		}

		/// <summary>
		/// Marshalled as a one-byte bool, so native callers read one byte rather than a four-byte
		/// BOOL.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool CheckMetricsEmbargo()
		{
			return geoMapping.CanRunMetrics();
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
	}
}
