// Replacement of the maker's SolraDex.AgyoPrivacy library: reads the program's appSettings.
namespace SolraDex.AgyoPrivacy.Fwk
{
    using System.Configuration;

    public class AgyoPrivacyParamsReader : Singleton<AgyoPrivacyParamsReader>
    {
        /// <summary>
        /// The appSetting DebugMode; a missing or unreadable value counts as false.
        /// </summary>
        public bool IsDebugModeOn
        {
            get
            {
                bool debugMode;
                return bool.TryParse(ConfigurationManager.AppSettings["DebugMode"], out debugMode) && debugMode;
            }
        }

        /// <summary>
        /// The appSetting LaunchParams, the parameter string used in debug mode.
        /// </summary>
        public string LaunchParams
        {
            get
            {
                return ConfigurationManager.AppSettings["LaunchParams"];
            }
        }
    }
}
