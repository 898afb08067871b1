/*
 * Maps a set name to its uiType: "Configs" gives "config", "Radios" gives "radio", and any other
 * name, null included, gives "set".
 */
namespace Pritatro.CommonCPS.Server.CommonDBConstants
{
    public static class GlobalConst
    {
        public static string GetUiType(string setName)
        {
            switch (setName)
            {
                case "Configs":
                    return "config";
                case "Radios":
                    return "radio";
                default:
                    return "set";
            }
        }

        public static string GetMetaDataType(string featureName)
        {
            return GetUiType(featureName);
        }
    }
}
