/*
 * Shared base that gives each CRUD class its injected HttpCall request delegate.
 */
using static NetworkManager;

public abstract class CRUDBase
{
    public HttpCall httpCall;

    public delegate System.Threading.Tasks.Task<NetworkResponse> HttpCall(NetworkRequest request);
}
