/*
 * Contract for a service with a short id, a name, initialization, and reading content and an
 * optional code from a response.
 */
namespace SelroTia.Services
{
    public interface IService
    {
        short Id { get; }

        string Name { get; }

        void Initialize();

        string GetResponseContent(ServiceResponse serviceResponse);

        int? GetResponseCode(ServiceRequest msg, ServiceResponse serviceResponse);
    }
}
