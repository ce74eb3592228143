/*
 * Pairs a field name with the error message reported for that field.
 */
namespace selletia.ESign.Application.Models
{
    public class FieldError
    {
        public string FieldName { get; set; }

        public string ErrorMessage { get; set; }
    }
}
