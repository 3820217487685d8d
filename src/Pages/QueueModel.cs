using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CatMQ.Service.Pages;

public class QueueModel : PageModel
{
    public string QueueName { get; set; }
    public string ErrorMessage { get; set; }
}
