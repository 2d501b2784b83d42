using System;
using System.Linq;

namespace AccessControlUI
{
    public class IpAddressSortHelper
    {
        public static String ToLongIpAddressString(string ip)
        {
            string[] splitString = ip.Split('.');
            for(int i = 0; i < splitString.Length; i++)
            {
                splitString[i] = Convert.ToInt32(splitString[i]).ToString("000");
            }

            return string.Join(".", splitString);
        }
    }
}
