/*
 * Offers three reference-electrode names as a drop-down in property editors. The standard values
 * are not marked exclusive, so other text can still be typed.
 */
using System.ComponentModel;

namespace DorviDor
{
    public class REConverter: StringConverter
    {
        //overriding methods
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new TypeConverter.StandardValuesCollection(
                new string[] {"SHE", "SCE", "Ag/AgCl/KCl(satured)"});
        }
    }
}
