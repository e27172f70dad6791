/*
 * Declares an attribute with no data, so only its presence carries information.
 */
using System;

namespace XmlSerializer
{
	public class IgnoreReadOnlyAttribute : System.Attribute
	{
		public IgnoreReadOnlyAttribute()
		{

		}
	}
}
