/*
 * Holds the settings for debug logging, the Cache-Control value and the CORS origin.
 */
namespace VELVADOR
{
    class AppSetting
    {
        public bool debugLog = true;
        public string cacheControl = "";
        public string accessControl = "*";
    }
}
