/*
 * Polls the ISS position service on a background thread, parses each JSON reply into an
 * ISSLocation and raises LocationChanged when the reverse-geocoded place text differs from the
 * previous one. Start creates the thread. The loop records the check time, queries, stores the raw
 * reply or error, and replaces the current location only with a valid parse. Stop sets a flag that
 * the loop reads before each poll. Host can be changed before Start, and each query reads it
 * afresh.
 */
using System;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Snarl50.Extensions
{
    public class ISSBackgroundWorker
    {
        private Thread _thread;
        private ISSLocation _currentLocation = new ISSLocation();
        private string _lastReply = "";
        private bool _stop = false;
        private DateTime _lastLocationCheck;

        public ISSLocation CurrentLocation { get { return _currentLocation; } }
        public DateTime LastChecked { get { return _lastLocationCheck; } }
        public string LastResponse { get { return _lastReply; } }
        public Thread Worker { get { return _thread; } }
        public string Host = "http://api.open-notify.org";
        public event Action<ISSLocation> LocationChanged;

        public void Start()
        {
            _thread = new Thread(workerThread);
            _thread.Name = "t>secret_iss_tracker_worker";
            // As a background thread it does not keep the process alive on exit.
            _thread.IsBackground = true;
            _thread.Start();
        }
        public void Stop()
        {
            _stop = true;
        }
        private void workerThread()
        {
            while (_stop == false)
            {
                _lastLocationCheck = DateTime.Now;
                Melon.Web.HttpResponse hr = ISSQueryLocation();
                if (hr.Success)
                {
                    _lastReply = hr.Content;
                    // Passing the current Text lets parseData set HasChanged; e.g. "France" then
                    // "France" raises no event, while "France" then "" (over water) does.
                    ISSLocation iss = parseData(hr.Content, _currentLocation.Text);
                    // An invalid parse leaves the previous location in place, so CurrentLocation
                    // keeps the last good fix.
                    if (iss.IsValid)
                    {
                        _currentLocation = iss;
                        // The handler runs on this worker thread, not on the thread that called
                        // Start.
                        if (iss.HasChanged && LocationChanged != null)
                            LocationChanged(iss);
                    }
                }
                else
                {
                    _lastReply = hr.Error;
                }

                // Waits 40 seconds between polls; Stop takes effect only once this sleep ends.
                Thread.Sleep(40000);
            }
        }
        public Melon.Web.HttpResponse ISSQueryLocation()
        {
            // Trimming a trailing '/' keeps a configured host such as "host/" from producing a
            // double slash before the path.
            return Melon.Web.SynchronousGetRequest(Host.TrimEnd('/') + "/iss-now.json", 1000, "Snarl/5.0");
        }
        private ISSLocation parseData(string receivedJson, string currentPlace)
        {
            ISSLocation iss = new ISSLocation();

            JObject jResult = null;
            try
            {
                jResult = JObject.Parse(receivedJson);

                // A missing key, a failed cast or a parse error throws into the empty catch, which
                // returns the default invalid location.
                string result = jResult["message"].ToString();
                if (result == "success")
                {
                    // get the coordinates
                    JObject jCoords = (JObject)jResult["iss_position"];
                    // InvariantCulture makes "51.5" parse the same way under locales that use a
                    // comma as the decimal separator.
                    iss = new ISSLocation(double.Parse(jCoords["latitude"].ToString(), CultureInfo.InvariantCulture), double.Parse(jCoords["longitude"].ToString(), CultureInfo.InvariantCulture));
                    iss.UNIXTimestamp = int.Parse(jResult["timestamp"].ToString());
                    iss.HasChanged = iss.Text != currentPlace;
                }
            }
            catch (Exception)
            {
            }

            return iss;
        }
    }
}
