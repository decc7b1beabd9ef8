namespace ZendeRix.Models
{
    /// <summary>
    /// The database settings file (MainJSONt.json): the databases to connect to, the one in use,
    /// and older or archive databases.
    /// </summary>
    public class MySqlSettingsMain
    {
        public List<MySqlSettings> Mysql { get; set; } = new();
        public MySqlSettings MysqlTemp { get; set; } = new();
        /// <summary>
        /// Older databases; those flagged ArchieveDb are offered as report sources.
        /// </summary>
        public List<MySqlSettings> prevDB { get; set; } = new();
    }

    /// <summary>
    /// One database connection; PelbeVanSettingsHelper.makeConnectionString builds the connection
    /// string from it.
    /// </summary>
    public class MySqlSettings
    {
        public string Host { get; set; } = "";
        public string Port { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string DataBase { get; set; } = "";
        public string charset { get; set; } = "";
        public bool ConvertZeroDatetime { get; set; }
        public bool AllowUserVariables { get; set; }
        public bool Pooling { get; set; }
        public int ConnectTimeout { get; set; }
        public int CommandTimeout { get; set; }
        public int MinPoolSize { get; set; }
        public int MaxPoolSize { get; set; }
        public bool ArchieveDb { get; set; }

        public MySqlSettings ShallowCopy() => (MySqlSettings)MemberwiseClone();
    }
}
