/*
 * Converts between text and Graph.InstanceId values through the TypeConverter API so instance ids
 * can be typed in and shown as text. Parsing accepts an optional leading "@", surrounding
 * whitespace and the culture's thousands separators. Text that does not parse as an unsigned
 * 32-bit number yields null rather than an exception. Formatting writes the id's value using the
 * given culture.
 */
namespace GaltaVan.Profiler.Memory
{
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using GaltaVan.Metadata.Managed;
	using TypeInstanceId = Graph.InstanceId;

	/// <summary>
	/// Converter used for binding TypeInstanceId properties to TextControls and vice versa.
	/// </summary>
	public class RawInstanceIdConverter : TypeConverter
	{
		public RawInstanceIdConverter()
		{
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return typeof(String).Equals(sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return typeof(String).Equals(destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value == null)
				return null;

			if (value is String)
			{
				string valueString = (string) value;

				// With a culture that uses commas as separators, " @1,024 " loses its "@" here and
				// then parses to an id of 1024.
				if (valueString.StartsWith("@"))
				{
					valueString = valueString.Substring(1);
				}
				uint inst;
				if (UInt32.TryParse(valueString, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands, culture, out inst))
					return new TypeInstanceId(inst);

				// Negative, overflowing or non-numeric text reaches this point, so the caller
				// receives null instead of an id.
				return null;
			}

			throw new NotSupportedException();
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (value == null)
				return null;

			if (value is TypeInstanceId)
			{
				TypeInstanceId inst = (TypeInstanceId) value;

				if (typeof(String).Equals(destinationType))
				{
					return inst.GetValue().ToString("", culture);
				}
			}

			// Any value that is not an instance id, or any target type other than string, ends in
			// NotSupportedException.
			throw new NotSupportedException();
		}
	}
}
