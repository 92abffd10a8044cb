using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Melon.JSON
{
    // reverse geocoding through Nominatim (OpenStreetMap)
    public static class Geo
    {
        public static string Host = "https://nominatim.openstreetmap.org";

        public class Place
        {
            public string Name { get; set; }
            public string Country { get; set; }
            public string CountryCode { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }

            public Place()
            {
                Name = "";
                Country = "";
                CountryCode = "";
            }

            public string FormattedLatitude
            {
                get { return formatCoordinate(Latitude, "N", "S"); }
            }

            public string FormattedLongitude
            {
                get { return formatCoordinate(Longitude, "E", "W"); }
            }

            private static string formatCoordinate(double value, string positive, string negative)
            {
                return Math.Abs(value).ToString("0.0000", CultureInfo.InvariantCulture) + "° " + (value < 0 ? negative : positive);
            }
        }

        // raw: the service's reply as it came (the error text if the request failed)
        public static string PlaceFromCoordinates(double latitude, double longitude, bool raw)
        {
            Web.HttpResponse response = query(latitude, longitude);

            if (raw)
                return response.Success ? response.Content : response.Error;

            return placeFromReply(latitude, longitude, response).Name;
        }

        public static Place PlaceFromCoordinates(double latitude, double longitude)
        {
            return placeFromReply(latitude, longitude, query(latitude, longitude));
        }

        public static Place PlaceFromName(string name)
        {
            string url = string.Format("{0}/search?format=json&addressdetails=1&limit=1&accept-language=en&q={1}",
                Host.TrimEnd('/'), Uri.EscapeDataString(name));
            Web.HttpResponse response = Web.SynchronousGetRequest(url, 5000, "Snarl/5.0");

            Place place = new Place();
            try
            {
                // [{"display_name": "...", "address": {...}, ...}], or [] if nothing is found
                JObject jo = response.Success ? JArray.Parse(response.Content)[0] as JObject : null;
                if (jo != null)
                {
                    readPlace(place, jo);
                    place.Latitude = double.Parse(JsonHelpers.JObjectSafeGetString(jo, "lat"), CultureInfo.InvariantCulture);
                    place.Longitude = double.Parse(JsonHelpers.JObjectSafeGetString(jo, "lon"), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }

            return place;
        }

        private static Web.HttpResponse query(double latitude, double longitude)
        {
            string url = string.Format(CultureInfo.InvariantCulture,
                "{0}/reverse?format=json&lat={1}&lon={2}&zoom=10&accept-language=en",
                Host.TrimEnd('/'), latitude, longitude);

            // the service asks callers to identify themselves
            return Web.SynchronousGetRequest(url, 5000, "Snarl/5.0");
        }

        private static Place placeFromReply(double latitude, double longitude, Web.HttpResponse response)
        {
            Place place = new Place();
            place.Latitude = latitude;
            place.Longitude = longitude;

            if (!response.Success)
                return place;

            try
            {
                // {"display_name": "...", "address": {"country": "...", "country_code": "gb", ...}, ...}
                // or {"error": "Unable to geocode"} when there's nothing there
                readPlace(place, JObject.Parse(response.Content));
            }
            catch (Exception)
            {
            }

            return place;
        }

        private static void readPlace(Place place, JObject jo)
        {
            place.Name = JsonHelpers.JObjectSafeGetString(jo, "display_name");

            JObject address = jo["address"] as JObject;
            if (address != null)
            {
                place.Country = JsonHelpers.JObjectSafeGetString(address, "country");
                place.CountryCode = JsonHelpers.JObjectSafeGetString(address, "country_code").ToUpperInvariant();
            }
        }
    }
}
