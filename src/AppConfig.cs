/*
 * Holds the Google Maps API key as a settable static property shared by the whole process.
 */
namespace MapasLotes
{
    public static class AppConfig
    {
        public static string GoogleMapsApiKey { get; set; } = "YOUR_GOOGLE_MAPS_API_KEY";
    }
}
