/*
 * Returns the list from FireWallBusiness.GetFireWallData directly, with no processing of its own.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Business.SystemInfo
{
	public class Firewall {
        public static List<Dictionary<String, String>> GetFirewall() {
            return FireWallBusiness.GetFireWallData();
        }
	}
}
