/*
 * Copies public property values between objects by reflection, pairing properties of the same
 * name. A pair is used only when the destination type accepts the source type. Fields are never
 * copied.
 */
namespace BlastingFaxService
{
    public class ClassValueCopier
    {
        /// <summary>
        /// For each source property, copies into the first matching destination property and stops.
        /// For example, FaxEx to ServerSettings copies only Phone. Null arguments throw, as does a
        /// matched read-only destination property.
        /// </summary>
        public static void CopyPropertyValues(object source, object destination)
        {
            var destProperties = destination.GetType().GetProperties();
            foreach (var sourceProperty in source.GetType().GetProperties())
            {
                foreach (var destProperty in destProperties)
                    if (destProperty.Name == sourceProperty.Name && destProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                    {
                        destProperty.SetValue(destination, sourceProperty.GetValue(source, new object[] { }), new object[] { });
                        break;
                    }
            }
        }
    }
}
