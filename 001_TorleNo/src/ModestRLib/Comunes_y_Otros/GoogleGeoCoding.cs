using System;
using System.Drawing;
using System.Net;
using System.Runtime.Serialization.Json;
using TorleNo;
using System.Globalization;
using System.Runtime.Serialization;


namespace ModestRLib.Comunes_y_Otros
{
    /// <summary>
    /// For Geocoding and Inverse Geocoding the client is forced to conform to the following 
    /// usage limits:
    /// Limit of 2,500 requests a day
    /// A user may not exceed 10 queries per second (QPS)
    /// </summary>
    public class GoogleGeoCoding
    {
        /// <summary>
        /// Geocoding service URL (setting; the local replacement server in stubs/LocalServices answers it too)
        /// </summary>
        public static string BaseURL= "http://maps.googleapis.com/maps/api/geocode/json?";

        private NumberFormatInfo formato;
        WebClient webClient;

        public GoogleGeoCoding()
        {
            formato = (new CultureInfo("en-US", false)).NumberFormat;
            formato.NumberDecimalSeparator = ".";
        }

        public string GetAddressFromCoords(PointF p)
        {
            string SearchUrl = BaseURL+ "latlng=" + p.Y.ToString(formato)  + "," + p.X.ToString(formato)
                + "&sensor=false";

            using (webClient = new System.Net.WebClient())
            {
                string JSONResult = webClient.DownloadString(new Uri(SearchUrl));
                return ExtractAddress(JSONResult);
            }
        }

        private string ExtractAddress(string JSONResult)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GoogleInverseGeoCodingResponse));
            GoogleInverseGeoCodingResponse response = (GoogleInverseGeoCodingResponse)ser.ReadObject(StringUtils.GenerateStreamFromString(JSONResult));
            if (response == null || response.status != GoogleInverseGeoCodingResponse.StatusCodes.OK.ToString() || response.results == null || response.results.Length == 0)
                return "";
            return response.results[0].formatted_address ?? "";
        }

        public class GoogleInverseGeoCodingResponse
        {
            /// <summary>
            /// Status Codes
            /// </summary>
            public enum StatusCodes
            {
                /// <summary>
                /// Indicates that no errors occurred; the address was successfully parsed and at least one geocode was returned.
                /// </summary>
                OK,
                /// <summary>
                /// Indicates that the geocode was successful but returned no results. This may occur if the geocode was passed a non-existent address or a latlng coordinate of location in a remote area.
                /// </summary>
                ZERO_RESULTS,
                /// <summary>
                /// Indicates that you are over your 2,500 queries per day limit.
                /// </summary>
                OVER_QUERY_LIMIT,
                /// <summary>
                /// Indicates that your request was denied, generally because of lack of a sensor parameter.
                /// </summary>
                REQUEST_DENIED,
                /// <summary>
                /// Indicates that the query (address) was missing.
                /// </summary>
                INVALID_REQUEST,
            }
            [DataMember(Name = "results")]
            public GoogleInverseGeoCodingResultItem[] results { get; set; }
            [DataMember(Name = "status")]
            public string status { get; set; }
        }
        public class GoogleInverseGeoCodingResultItem
        {
            [DataMember(Name = "types")]
            public string[] types { get; set; }
            [DataMember(Name = "formatted_address")]
            public string formatted_address { get; set; }
        }
    }
}
