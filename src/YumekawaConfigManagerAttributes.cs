/*
 * Carries one optional setting, a nullable float Step that starts out null.
 */
namespace VelraNix
{
    internal sealed class YumekawaConfigManagerAttributes
    {
        public float? Step = null;
    }
}
