/*
 * Marks a class with a serialization name string, which the constructor stores and
 * SerializationName reads back; it can only be applied to classes.
 */
using System;

namespace GaltaVan.Serialization
{
	[AttributeUsage(AttributeTargets.Class)]
    public class SerializationNameAttribute : Attribute
	{
		private string m_serializationName;

        public SerializationNameAttribute(string serializationName)
		{
			this.m_serializationName = serializationName;
		}

		public string SerializationName
		{
			get
			{
				return m_serializationName;
			}
		}
	}
}
