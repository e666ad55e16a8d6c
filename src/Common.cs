using NemesisCore;

namespace Nemesis
{
    public static class Common
    {
        /// <summary>
        /// Gives the request type in the words of the device's protocol: J1939 and E1939 call a
        /// READ a "REQUEST" and a GRQST a "GLOBAL REQUEST"; any other type keeps its name.
        /// </summary>
        public static string UpdateProtocolSpecificData(string requestType, DeviceTypes deviceType)
        {
            if (deviceType == DeviceTypes.Device_J1939 || deviceType == DeviceTypes.Device_E1939)
            {
                if (requestType == "READ")
                {
                    return "REQUEST";
                }

                if (requestType == "GRQST")
                {
                    return "GLOBAL REQUEST";
                }
            }

            return requestType;
        }
    }
}
