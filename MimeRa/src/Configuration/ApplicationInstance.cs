/*
 * Declares an empty class whose parameterless constructor does nothing.
 */
namespace MimeRa.Configuration
{
    public class ApplicationInstance
    {
        public ApplicationInstance()
        {

        }
    }
}
