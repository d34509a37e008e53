/*
 * Content-type strings that the request code compares against to choose a form, multipart or JSON
 * body.
 */
namespace RQLib
{
    public static class CONTENT_TYPES
    {
        public static string FORM_URL_ENCODED = "application/x-www-form-urlencoded";
        public static string FORM_DATA = "form-data";
        public static string APPLICATION_JSON = "application/json";
    }
}
