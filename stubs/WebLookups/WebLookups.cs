// Stand-in for the outside web services the extensions look things up from, served over
// plain HTTP on 127.0.0.1 and [::1] at one port:
//   GET /ip               ipinfo.io/ip: the caller's address as text
//   GET /iss-now.json     api.open-notify.org: the ISS position now, from a circular orbit
//                         (92.7 minutes, 51.64 degrees) and the Earth's turn
//   GET /reverse?lat=&lon=  Nominatim reverse geocoding: the place at the coordinates from a
//                         small table of areas, or {"error":"Unable to geocode"} (e.g. sea)
//   GET /search?q=        Nominatim search: the area whose place or country is named q
// Run: mono WebLookups.exe <port>

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebLookups
{
	public class Lookups
	{
		// place, country, ISO code, south, north, west, east
		private static readonly object[][] _areas =
		{
			new object[] { "Queensland", "Australia", "au", -29.0, -10.0, 138.0, 154.0 },
			new object[] { "Western Australia", "Australia", "au", -35.0, -13.5, 113.0, 129.0 },
			new object[] { "South Australia", "Australia", "au", -38.0, -26.0, 129.0, 141.0 },
			new object[] { "Texas", "United States", "us", 26.0, 36.5, -106.5, -93.5 },
			new object[] { "California", "United States", "us", 32.5, 42.0, -124.5, -114.0 },
			new object[] { "Ontario", "Canada", "ca", 42.0, 57.0, -95.0, -74.0 },
			new object[] { "Amazonas", "Brazil", "br", -10.0, 2.0, -73.0, -56.0 },
			new object[] { "Mato Grosso", "Brazil", "br", -18.0, -7.3, -61.6, -50.2 },
			new object[] { "Buenos Aires", "Argentina", "ar", -41.0, -33.0, -63.0, -56.7 },
			new object[] { "Tamanrasset", "Algeria", "dz", 19.0, 30.0, -8.6, 12.0 },
			new object[] { "New Valley", "Egypt", "eg", 22.0, 29.0, 25.0, 31.0 },
			new object[] { "Katanga", "Democratic Republic of the Congo", "cd", -13.0, -5.0, 21.0, 31.0 },
			new object[] { "Northern Cape", "South Africa", "za", -32.5, -24.7, 16.5, 25.5 },
			new object[] { "Karaganda Region", "Kazakhstan", "kz", 43.0, 51.0, 64.0, 80.0 },
			new object[] { "Xinjiang", "China", "cn", 35.0, 45.0, 80.0, 96.0 },
			new object[] { "Krasnoyarsk Krai", "Russia", "ru", 52.0, 77.0, 84.0, 113.0 },
			new object[] { "Madhya Pradesh", "India", "in", 21.0, 26.9, 74.0, 82.8 },
			new object[] { "Castile and León", "Spain", "es", 40.0, 43.2, -7.0, -2.0 },
			new object[] { "Northern Territory", "Australia", "au", -26.0, -11.0, 129.0, 138.0 },
			new object[] { "Kansas", "United States", "us", 37.0, 40.0, -102.0, -94.6 },
			new object[] { "Nevada", "United States", "us", 35.0, 42.0, -120.0, -114.0 },
			new object[] { "Quebec", "Canada", "ca", 45.0, 55.0, -79.5, -57.0 },
			new object[] { "Saskatchewan", "Canada", "ca", 49.0, 55.0, -110.0, -101.5 },
			new object[] { "Chihuahua", "Mexico", "mx", 26.0, 31.5, -109.0, -103.0 },
			new object[] { "Pará", "Brazil", "br", -9.8, 2.6, -58.5, -46.0 },
			new object[] { "Bahia", "Brazil", "br", -18.3, -8.5, -46.6, -37.3 },
			new object[] { "Santa Cruz", "Bolivia", "bo", -20.5, -13.5, -64.0, -58.0 },
			new object[] { "Chubut", "Argentina", "ar", -46.0, -42.0, -72.0, -63.6 },
			new object[] { "Agadez", "Niger", "ne", 15.0, 23.5, 5.0, 15.5 },
			new object[] { "Borkou", "Chad", "td", 15.0, 23.0, 16.0, 23.0 },
			new object[] { "Northern", "Sudan", "sd", 16.0, 22.0, 25.0, 35.0 },
			new object[] { "Oromia", "Ethiopia", "et", 4.0, 10.0, 35.0, 43.0 },
			new object[] { "Tanganyika", "Tanzania", "tz", -11.0, -2.0, 30.0, 38.0 },
			new object[] { "Hardap", "Namibia", "na", -26.0, -21.0, 15.0, 20.0 },
			new object[] { "Riyadh Province", "Saudi Arabia", "sa", 19.0, 27.0, 42.0, 50.0 },
			new object[] { "Isfahan", "Iran", "ir", 30.0, 35.0, 50.0, 56.0 },
			new object[] { "Kyiv Oblast", "Ukraine", "ua", 46.0, 52.0, 24.0, 38.0 },
			new object[] { "Bavaria", "Germany", "de", 47.3, 52.0, 8.0, 13.8 },
			new object[] { "Mazovia", "Poland", "pl", 50.0, 54.0, 15.0, 24.0 },
			new object[] { "Nouvelle-Aquitaine", "France", "fr", 43.0, 47.0, -1.5, 3.0 },
			new object[] { "Omnogovi", "Mongolia", "mn", 42.0, 50.0, 96.0, 116.0 },
			new object[] { "Sichuan", "China", "cn", 26.0, 34.0, 97.0, 110.0 },
			new object[] { "Henan", "China", "cn", 31.5, 36.0, 110.0, 116.5 },
			new object[] { "Tyumen Oblast", "Russia", "ru", 50.0, 60.0, 60.0, 84.0 },
			new object[] { "Amur Oblast", "Russia", "ru", 48.0, 56.0, 113.0, 135.0 },
			new object[] { "Rajasthan", "India", "in", 23.0, 30.0, 69.5, 74.0 },
			new object[] { "Punjab", "Pakistan", "pk", 28.0, 34.0, 70.0, 75.5 },
			new object[] { "Kalimantan", "Indonesia", "id", -3.0, 3.0, 109.0, 118.0 },
		};

		private readonly TcpListener[] _listeners;

		public Lookups(int port)
		{
			_listeners = new[] { new TcpListener(IPAddress.Loopback, port), new TcpListener(IPAddress.IPv6Loopback, port) };
		}

		public static void Main(string[] args)
		{
			new Lookups(int.Parse(args[0])).Start();
			Console.WriteLine("WebLookups: listening on port " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			foreach (TcpListener listener in _listeners)
			{
				listener.Start();
				new Thread(() => { while (true) answer(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
			}
		}

		// One HTTP/1.0-style exchange: "GET /path?query HTTP/1.1", headers, then the reply and close.
		private static void answer(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				var reader = new StreamReader(stream, Encoding.ASCII);
				string[] request = (reader.ReadLine() ?? "").Split(' ');
				while (!string.IsNullOrEmpty(reader.ReadLine())) { }
				string target = request.Length > 1 ? request[1] : "/";
				int n = target.IndexOf('?');
				string path = n < 0 ? target : target.Substring(0, n);
				var query = new Dictionary<string, string>();
				foreach (string pair in (n < 0 ? "" : target.Substring(n + 1)).Split('&'))
				{
					string[] kv = pair.Split(new[] { '=' }, 2);
					query[kv[0]] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
				}

				string reply;
				string status = "200 OK";
				switch (path)
				{
					case "/ip":
						reply = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() + "\n";
						break;
					case "/iss-now.json":
						reply = issNow(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
						break;
					case "/reverse":
						double lat, lon;
						object[] area = null;
						if (double.TryParse(get(query, "lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out lat) &&
							double.TryParse(get(query, "lon"), NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
							area = Array.Find(_areas, r => lat >= (double)r[3] && lat <= (double)r[4] && lon >= (double)r[5] && lon <= (double)r[6]);
						reply = area == null ? "{\"error\":\"Unable to geocode\"}" : place(area);
						break;
					case "/search":
						string q = get(query, "q").Trim();
						object[] match = Array.Find(_areas, r => string.Equals((string)r[0], q, StringComparison.OrdinalIgnoreCase) ||
							string.Equals((string)r[1], q, StringComparison.OrdinalIgnoreCase));
						// Nominatim search can list several places and match loosely. This gives
						// [] or exactly one entry: the first row whose place or country equals q,
						// ignoring case. So "Australia" yields only Queensland, and "Queens"
						// yields nothing.
						reply = match == null ? "[]" : "[" + place(match) + "]";
						break;
					default:
						status = "404 Not Found";
						reply = "{\"message\":\"not found\"}";
						break;
				}
				byte[] body = Encoding.UTF8.GetBytes(reply);
				byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Type: {1}; charset=utf-8\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
					status, path == "/ip" ? "text/plain" : "application/json", body.Length));
				stream.Write(head, 0, head.Length);
				stream.Write(body, 0, body.Length);
			}
		}

		private static string get(Dictionary<string, string> query, string name)
		{
			string value;
			return query.TryGetValue(name, out value) ? value : "";
		}

		// The ISS position at a Unix time: its argument of latitude u goes round once a period,
		// and the ground below turns east at the Earth's sidereal rate.
		private static string issNow(long time)
		{
			const double period = 5562.0, inclination = 51.64 * Math.PI / 180, sidereal = 86164.1;
			double u = 2 * Math.PI * (time % (long)period) / period;
			double lat = Math.Asin(Math.Sin(inclination) * Math.Sin(u)) * 180 / Math.PI;
			double lon = Math.Atan2(Math.Cos(inclination) * Math.Sin(u), Math.Cos(u)) * 180 / Math.PI - 360.0 * (time % (long)sidereal) / sidereal;
			lon = ((lon % 360) + 540) % 360 - 180;
			return string.Format(CultureInfo.InvariantCulture,
				"{{\"message\": \"success\", \"timestamp\": {0}, \"iss_position\": {{\"latitude\": \"{1:0.0000}\", \"longitude\": \"{2:0.0000}\"}}}}", time, lat, lon);
		}

		private static string place(object[] area)
		{
			return string.Format(CultureInfo.InvariantCulture,
				"{{\"lat\":\"{0}\",\"lon\":\"{1}\",\"display_name\":\"{2}, {3}\",\"address\":{{\"state\":\"{2}\",\"country\":\"{3}\",\"country_code\":\"{4}\"}}}}",
				((double)area[3] + (double)area[4]) / 2, ((double)area[5] + (double)area[6]) / 2, area[0], area[1], area[2]);
		}
	}
}
