using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// Hands out one XmlSerializer per type, since building one generates and loads code each
	/// time.
	/// </summary>
	internal static class XmlSerializerCache
	{
		private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

		internal static XmlSerializer GetFor(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			lock (serializers)
			{
				XmlSerializer serializer;
				if (!serializers.TryGetValue(type, out serializer))
				{
					serializer = new XmlSerializer(type);
					serializers.Add(type, serializer);
				}
				return serializer;
			}
		}

		/// <summary>
		/// Reads an object of <paramref name="type"/> from XML. DTDs are prohibited and no
		/// resolver is set, so the file cannot pull in external entities. Malformed or foreign
		/// XML throws InvalidOperationException.
		/// </summary>
		internal static object Deserialize(Stream stream, Type type)
		{
			XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			using (XmlReader reader = XmlReader.Create(stream, settings))
			{
				return GetFor(type).Deserialize(reader);
			}
		}
	}
}
