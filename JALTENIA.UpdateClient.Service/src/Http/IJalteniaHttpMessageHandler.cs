/*
 * Supplies an HttpMessageHandler through its Instance property.
 */
namespace JALTENIA.UpdateClient.Service.Http;

public interface IJalteniaHttpMessageHandler
{
  public HttpMessageHandler Instance { get; }
}
