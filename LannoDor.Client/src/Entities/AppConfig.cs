namespace LannoDor.Client.Entities
{
    /// <summary>
    /// Settings of the app that the server hands out.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// The key the web app's address is stored under in the local settings.
        /// </summary>
        public const string WebAppBaseUrlSettingKey = "WebAppBaseUrl";

        public string WebAppBaseUrl { get; set; }
    }
}
