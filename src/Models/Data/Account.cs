/*
 * Data shapes for a stored account and the API keys it holds.
 */
namespace CatMQ.Service.Models.Data;

public class Account
{
    public Guid Id { get; set; }
    public List<ApiKey> ApiKeys { get; set; } = [];
}

public class ApiKey
{
    public Guid Id { get; set; }
}
