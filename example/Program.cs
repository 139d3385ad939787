using System;
using Ixvevo.Bridge.Server.Services.HttpHelper.HttpEmbargoHelper;
using Ixvevo.Bridge.Server.Services.HttpHelper.HttpWrapperUnmanaged;

namespace Example
{
    /// <summary>
    /// Does the native host's part: checks the metrics embargo through HttpWrapper, then disposes it.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            Console.WriteLine("Country: " + GeoMapping.LookupCountry().GetAwaiter().GetResult());
            Console.WriteLine("CheckMetricsEmbargo: " + HttpWrapper.Instance.CheckMetricsEmbargo());
            HttpWrapper.Instance.Dispose();
        }
    }
}
