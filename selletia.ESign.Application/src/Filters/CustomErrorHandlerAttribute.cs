/*
 * Exception filter attribute placed on ApiControllerBase, taking all of its behaviour from
 * ExceptionFilterAttribute.
 */
using System.Web.Http.Filters;

namespace selletia.ESign.Application.Filters
{
    public class CustomErrorHandlerAttribute : ExceptionFilterAttribute
    {
        
    }
}
