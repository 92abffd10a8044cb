/*
 * Holds one ISS fix: coordinates reverse-geocoded into a place whose name becomes Text, plus
 * validity, change and timestamp values set by the caller. The coordinate and country properties
 * read through to that place object.
 */
using System;
using Melon;

namespace Snarl50.Extensions
{
    public class ISSLocation
    {
        public double Latitude { get { return _place.Latitude; } }
        public double Longitude { get { return _place.Longitude; } }
        public string Country { get { return _place.Country; } }
        public string CountryISOCode { get { return _place.CountryCode; } }
        public string FormattedLatitude { get { return _place.FormattedLatitude; } }
        public string FormattedLongitude { get { return _place.FormattedLongitude; } }
        public bool IsValid { get; set; }
        public int UNIXTimestamp { get; set; }
        public bool HasChanged { get; set; }
        public string LastError { get; set; }
        public string Text { get; set; }

        private Melon.JSON.Geo.Place _place = new Melon.JSON.Geo.Place();


        /// <summary>
        /// Creates a new ISSLocation instance.
        /// </summary>
        public ISSLocation()
        {
            // A default instance is invalid and has an empty Text, which is what failed parses
            // return.
            IsValid = false;
            UNIXTimestamp = 0;
            HasChanged = false;
            LastError = "";
            Text = "";
        }
        /// <summary>
        /// Creates a new ISSLocation instance using the specified place name.
        /// </summary>
        /// <param name="place"></param>
        public ISSLocation(string place) : this()
        {
            // Only Text is set and IsValid stays false, so this builds a location meant only for
            // display.
            Text = place;
        }
        public ISSLocation(double latitude, double longitude) : this()
        {
            // see if we can work out where we are...
            _place = Melon.JSON.Geo.PlaceFromCoordinates(latitude, longitude);
            Text = _place.Name;
            // It is marked valid even when the lookup yields no name; an empty Text then means
            // over water, as IsOverLand reads it.
            IsValid = true;
        }
        public bool IsOverLand { get { return Text != ""; } }
        /// <summary>
        /// A UNIXTimestamp of 0 means no timestamp was parsed.
        /// </summary>
        public DateTime Timestamp { get { return FilesAndFolders.UnixTimeStampToDateTime(UNIXTimestamp); } }

    }
}
