/*
 * Turns raw GBIF JSON text into response objects. Each parse builds a DataContractJsonSerializer
 * for the target type and reads from a stream made from the string. Name-match replies become
 * GBIFSpeciesSearchResponse, which the taxonomy downloader uses, and occurrence pages become
 * GBIFOccurrenceSearchResponse or just its result list. Malformed JSON makes ReadObject throw, and
 * nothing here catches it.
 */
using TorleNo;
using System.Collections.Generic;
using System.Linq;

namespace ModestRLib.GBIFModestR
{
	public class  GBIFV1OccurrenceServiceParser
	{
		public static GBIFSpeciesSearchResponse GetGBIFNameSearchResults(string GBIFData)
		{			
			var s = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(GBIFSpeciesSearchResponse));

			GBIFSpeciesSearchResponse result = (GBIFSpeciesSearchResponse)s.ReadObject(StringUtils.GenerateStreamFromString(GBIFData));

			return result;
		}

		public static GBIFOccurrenceSearchResponse GetGBIFOccurrenceSearchResults(string GBIFData)
		{
			var s = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(GBIFOccurrenceSearchResponse));

			GBIFOccurrenceSearchResponse result = (GBIFOccurrenceSearchResponse)s.ReadObject(StringUtils.GenerateStreamFromString(GBIFData));

			return result;
		}
		/// <summary>
		/// Gives the same result as GetGBIFOccurrenceSearchResults and only forwards to it.
		/// </summary>
		public static GBIFOccurrenceSearchResponse GetOccurrenceResponse(string GBIFResponse)
		{
			GBIFOccurrenceSearchResponse result = GetGBIFOccurrenceSearchResults(GBIFResponse);
			
			return result;
		}

		public static List<GBIFOccurrenceSearchResultItemResponse> GetOccurrenceData(string GBIFResponse)
		{
			GBIFOccurrenceSearchResponse result = GetGBIFOccurrenceSearchResults(GBIFResponse);

			return result.Results.ToList();			
		}


	}
}
