namespace QuadraView.Properties
{
    /// <summary>
    /// User settings (stored per user; defaults in app.config). Both folders default to QuadDraw's
    /// own defaults: TestDirectory holds QuadDraw's test folders (newest opened by Quick open last
    /// report), ExceptionDirectory its debug folders.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/tmp/QuadDraw/TestResults")]
        public string TestDirectory
        {
            get { return ((string)(this["TestDirectory"])); }
            set { this["TestDirectory"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/tmp/QuadDraw/Logs")]
        public string ExceptionDirectory
        {
            get { return ((string)(this["ExceptionDirectory"])); }
            set { this["ExceptionDirectory"] = value; }
        }

        // Answers this machine's public address for exception reports
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:8000/ip")]
        public string IPLookupURL
        {
            get { return ((string)(this["IPLookupURL"])); }
            set { this["IPLookupURL"] = value; }
        }

        // SMTP server the exception reports are mailed through
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("127.0.0.1")]
        public string ExceptionMailServer
        {
            get { return ((string)(this["ExceptionMailServer"])); }
            set { this["ExceptionMailServer"] = value; }
        }

        // Account the exception reports are mailed from
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("exceptions@mailer.example")]
        public string ExceptionMailUser
        {
            get { return ((string)(this["ExceptionMailUser"])); }
            set { this["ExceptionMailUser"] = value; }
        }

        // Password of that account: not shipped, set where the program is deployed
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ExceptionMailPassword
        {
            get { return ((string)(this["ExceptionMailPassword"])); }
            set { this["ExceptionMailPassword"] = value; }
        }
    }
}
