/*
 * Lists the configuration versions the program tells apart, plus Unknown.
 */
namespace PELVELIX
{
    public enum ConfigurationVersion
    {
        Unknown,
        V1_3_X,
        V1_4_X,
    }
}
