/*
 * Wraps Enum.Parse so that any parse failure, such as an unknown constant, returns null instead of
 * throwing.
 */
using System;
using F2MHelper;

namespace M2FHM
{
	public class Enums : DllEnums
	{
		public static object Parse (Type enumName, string enumConst)
		{
			try
			{
				return Enum.Parse(enumName, enumConst);
			}
			catch {}
			
			return null;
		}
	}
}
