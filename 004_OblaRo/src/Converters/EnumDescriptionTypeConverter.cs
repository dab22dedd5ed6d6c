#region using

using System;
using System.ComponentModel;
using System.Globalization;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class EnumDescriptionTypeConverter : EnumConverter
	{
		/// <summary>
		/// 	Initializes a new instance of the <see cref="EnumDescriptionTypeConverter" /> class.
		/// </summary>
		/// <param name="type"></param>
		public EnumDescriptionTypeConverter(Type type) : base(type)
		{
		}

		/// <summary>
		/// </summary>
		/// <param name="context"></param>
		/// <param name="culture"></param>
		/// <param name="value"></param>
		/// <param name="destinationType"></param>
		/// <returns></returns>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// Only string output is handled here; other destination types fall through to
			// EnumConverter.
			if (destinationType == typeof(string))
			{
				if (value != null)
				{
					// Get the type 
					var fi = value.GetType().GetField(value.ToString());
					// ToString gives the member name only for defined single values. Combined
					// flags or undefined numbers find no field and, like null, yield an empty
					// string.
					if (fi != null)
					{
						// attempt to retrieve the description attribute for the value
						var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
						// if we have an attribute, return the description, otherwise just return the value.
						return attributes.Length == 0 || string.IsNullOrEmpty(attributes[0].Description)
							? value.ToString()
							: attributes[0].Description;
					}
				}

				return string.Empty;
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
