using System.Configuration;

namespace FT.GenericBL
{
    public static class GenericConfigManager
    {
        // The gateway database's connection string, from Web.config's connectionStrings.
        public static string PG_CONN_STRING
        {
            get { return ConfigurationManager.ConnectionStrings["PG_CONN_STRING"].ConnectionString; }
        }
    }
}
