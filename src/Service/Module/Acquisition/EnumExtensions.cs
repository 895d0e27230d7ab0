/*
 * Reads the text of an enum member's DescriptionAttribute, falling back to the member name when
 * there is none.
 */
namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    using System;
    using System.ComponentModel;
    using System.Reflection;

    using Microsoft.Extensions.Logging;

    public static class EnumExtensions
    {
        public static string GetEnumDescription(this Enum enumValue, ILogger logger)
        {
            if (enumValue == null)
            {
                return string.Empty;
            }

            try
            {
                // If the value is not a single defined member, say an undefined 7, GetField("7")
                // returns null and the next line throws. The catch then logs and returns "7".
                FieldInfo info = enumValue.GetType().GetField(enumValue.ToString());
                DescriptionAttribute[] descriptionAttributes =
                    (DescriptionAttribute[])info.GetCustomAttributes(typeof(DescriptionAttribute), false);

                return descriptionAttributes.Length > 0 ? descriptionAttributes[0].Description : enumValue.ToString();
            }
            catch (Exception e)
            {
                logger?.LogError(e, "[EnumExtensions.GetEnumDescription]");
                return enumValue.ToString();
            }
        }
    }
}
