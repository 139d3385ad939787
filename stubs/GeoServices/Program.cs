// Stand-in for the outside services that GeoMapping calls: the IP echo, the jumpstation that hands
// out the geo service's address, and the geo-location service. Reached through the proxy setting.
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GeoServices
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();

            app.MapGet("/ip", (HttpContext context) => context.Connection.RemoteIpAddress.ToString());

            app.MapGet("/jumpstation", (HttpContext context, string s) => Results.Json(new Dictionary<string, object>
            {
                [s] = new { url = "http://" + context.Request.Host + "/services/geoLocation/" }
            }));

            app.MapGet("/services/geoLocation/{ip}/{hash}", (string ip, string hash) =>
            {
                XElement geoLocations = new XElement("GeoLocations");
                foreach (string[] fields in File.ReadLines(app.Configuration["countries"]).Select(line => line.Split(',')))
                {
                    if (fields.Length == 2 && fields[0].Trim() == ip)
                    {
                        geoLocations.Add(new XElement("GeoLocation", new XElement("CountryCode", fields[1].Trim())));
                        break;
                    }
                }
                return Results.Text(geoLocations.ToString(), "application/xml");
            });

            return app;
        }
    }
}
