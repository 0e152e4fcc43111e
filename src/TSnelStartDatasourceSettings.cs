/*
 * Holds the datasource settings: the client key Login exchanges.
 */
namespace LanneVo
{
    public class TSnelStartDatasourceSettings
    {
        public string KoppelingSleutel { get; set; }
    }
}
