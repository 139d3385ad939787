/*
 * Declares a data holder whose single property keeps a URL string.
 */
namespace Ixvevo.Bridge.Server.Services.HttpHelper.HttpEmbargoHelper
{
    internal class GeoLocation
    {
        public string url { get; set; }
    }
}
