/*
 * Base class that lets derived objects read and write their string properties by name through
 * reflection. Any failure is swallowed.
 */
using System.Reflection;

namespace MimeRa.Systems.Common
{
    public class CollectionObjectBase
    {
        public CollectionObjectBase()
        {

        }

        /// <summary>
        /// A missing property fails the lookup, and a non-string value fails the cast; both return
        /// "". A property holding null returns null.
        /// </summary>
        public string getPropertyValue(string propertyName)
        {
            string propertyValue = string.Empty;
            try
            {
                propertyValue = (string)this.GetType().GetProperty(propertyName).GetValue(this, null);
                return propertyValue;
            }
            catch (Exception)
            {
                return propertyValue;
            }
        }

        /// <summary>
        /// A missing property or a type mismatch leaves the object unchanged and raises no error.
        /// </summary>
        public void setPropertyValue(string propertyName, string valueToSet)
        {
            try
            {
               

                this.GetType().GetProperty(propertyName).SetValue(this, valueToSet);

            }
            catch (Exception)
            {
            }

        }
    }
}
